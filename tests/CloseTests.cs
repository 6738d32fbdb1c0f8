/*
 * Covers what happens when a project handed over by message closes, either by the close command in
 * the shared host or by the example program's host exiting. It also covers two host hooks: the
 * unsaved-changes setting the plug-in supplies and the message service that answers prompts
 * itself. Closing saves and exports first; a failed export keeps the project open, and an archive
 * already current is not exported again.
 */
using System;
using System.IO;
using System.Linq;
using _3S.CoDeSys.Core;
using _3S.CoDeSys.Core.Components;
using _3S.CoDeSys.Core.SystemInstances;
using Xunit;

namespace Renvenia.IntegrationPlugIn.Tests
{
    /// <summary>Exporting when the scripted project closes or the host exits, and the host hooks.</summary>
    public class CloseTests
    {
        [Theory]
        [InlineData("3.5.9")]
        [InlineData("3.5.16")]
        public void ExitingTheHost_ExportsTheScriptedProjectAndCloses(string stVersion)
        {
            Files files = new Files();

            // The example runs in its own process for each host version, with the test folder as
            // its user's folder; " -> 1" in its output is the message's answer.
            string output = Example.Run(files, stVersion, "project=" + files.Project("p.project") + "|destfolder=" + files["out"]);

            Assert.Contains(" -> 1", output);
            Assert.Equal(new[] { "App.app", "Child.app", "p.projectarchive" },
                Directory.GetFiles(files["out"]).Select(Path.GetFileName).OrderBy(f => f).ToArray());
        }

        [Fact]
        public void ClosingTheScriptedProject_SavesIt_AndAFailedExportCancelsTheClose()
        {
            Files files = new Files();
            string project = files.Project("p.project");
            Assert.Equal(1, InProcessHost.Send("project=" + project + "|destfolder=" + files["out"]));
            int nHandle = InProcessHost.Run(() => Engine.Projects.PrimaryProject.Handle);
            // Renaming PLC_PRG (G(5)) leaves the project modified, so the close has to save it
            // before the file shows Main.
            InProcessHost.Run(() => ObjectMgr.RenameObject(nHandle, new Guid(Files.G(5)), "Main"));
            Directory.Delete(files["out"]);
            // A file named out takes the destination folder's place, so the export on close fails.
            files.Write("out", "a file where the folder was");

            InProcessHost.Execute(Common.GUID_FILECLOSECOMMAND, new string[0]);

            // The failed export cancels the close: the same project stays primary and the plug-in
            // keeps its name, although the rename was already saved.
            Assert.Equal(nHandle, InProcessHost.Run(() => Engine.Projects.PrimaryProject.Handle));
            Assert.Equal("Main", files.Object("p.project", "Main").GetAttribute("name"));
            Assert.Equal("p", InProcessHost.PlugIn.ProjectName);

            File.Delete(files["out"]);
            InProcessHost.Execute(Common.GUID_FILECLOSECOMMAND, new string[0]);

            // With the blocking file gone, the second close exports, closes the project and clears
            // the name.
            Assert.Null(InProcessHost.Run(() => Engine.Projects.PrimaryProject));
            Assert.True(File.Exists(files["out/p.projectarchive"]));
            Assert.Equal(string.Empty, InProcessHost.PlugIn.ProjectName);
        }

        [Fact]
        public void ClosingWithAnUpToDateArchive_DoesNotExportAgain_AndUninstallsTheDescription()
        {
            Files files = new Files();
            Assert.Equal(1, InProcessHost.Send("project=" + files.Project("p.project") + "|destfolder=" + files["out"] + "|devdesc=" + files.Description("d.xml")));
            var installed = InProcessHost.PlugIn.DevId;
            InProcessHost.Execute(RenveniaExportArchiveCommand.Guid, new string[0]);
            // Deleting the output after a successful export shows whether closing exports again:
            // out does not come back.
            Directory.Delete(files["out"], true);

            InProcessHost.Execute(Common.GUID_FILECLOSECOMMAND, new string[0]);

            Assert.False(Directory.Exists(files["out"]));
            // Closing also removes the installed description from the device repository and
            // forgets its id.
            Assert.Null(InProcessHost.Run(() => DeviceRepository.GetDevice(installed)));
            Assert.Null(InProcessHost.PlugIn.DevId);
        }

        [Fact]
        public void OemSetting_AsksForUnsavedChangesOnlyWhileAScriptedProjectIsOpen()
        {
            // Asks each OEM customization provider in turn and returns the first value any holds
            // for Frame/CheckUnsavedChangesOnClose, or null when none does.
            Func<object> consult = () => InProcessHost.Run(() =>
            {
                foreach (Guid provider in ComponentManager.Singleton.PlugInCache.GetTypesFast(typeof(IOEMCustomizationProvider).FullName, null))
                {
                    IOEMCustomizationProvider oem = (IOEMCustomizationProvider)ComponentManager.Singleton.CreateInstance(provider);
                    if (oem.HasValue("Frame", "CheckUnsavedChangesOnClose"))
                        return oem.GetValue("Frame", "CheckUnsavedChangesOnClose");
                }
                return null;
            });
            Files files = new Files();
            InProcessHost.Execute(Common.GUID_FILEOPENCOMMAND, new[] { files.Project("p.project") });
            // A project opened by the user gives no value; once a project comes by message, the
            // setting is true.
            Assert.Null(consult());

            Assert.Equal(1, InProcessHost.Send("project=" + files["p.project"] + "|destfolder=" + files["out"]));

            Assert.Equal(true, consult());
        }

        [Fact]
        public void CustomMessageService_AnswersEveryPromptWithoutAUser()
        {
            CustomMessageService service = new CustomMessageService();
            // Each prompt kind paired with the answer expected regardless of the default, which is
            // Yes in every call.
            var expected = new[]
            {
                Tuple.Create(PromptChoice.YesNo, PromptResult.No),
                Tuple.Create(PromptChoice.YesNoCancel, PromptResult.No),
                Tuple.Create(PromptChoice.OkCancel, PromptResult.Cancel),
                Tuple.Create(PromptChoice.AbortRetryIgnore, PromptResult.Cancel),
                Tuple.Create(PromptChoice.RetryCancel, PromptResult.Cancel),
                Tuple.Create(PromptChoice.RetryIgnore, PromptResult.Ignore),
                Tuple.Create(PromptChoice.Ok, PromptResult.No),
            };
            foreach (var pair in expected)
            {
                bool[] selection;
                Assert.Equal(pair.Item2, service.Prompt("?", pair.Item1, PromptResult.Yes));
                // The overload taking items also unselects every one of them, here two.
                Assert.Equal(pair.Item2, service.Prompt("?", new object[] { 1, 2 }, pair.Item1, PromptResult.Yes, out selection));
                Assert.Equal(new[] { false, false }, selection);
            }
        }
    }
}
