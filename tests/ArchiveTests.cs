/*
 * Exercises the plug-in's archive export and archive opening through the one shared in-process
 * host. Each test builds a project in its own temporary folder and hands it to the plug-in as a
 * command string sent by window message. It then runs the export from the menu or the command
 * manager and checks the files on disk. Exports are judged by listing the destination and reading
 * the archive's manifest.xml, and openings by where the host's primary project ends up. Failures
 * come back as the exception the command raised, or as the numeric answer to the message.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using _3S.CoDeSys.Core;
using _3S.CoDeSys.Core.Commands;
using _3S.CoDeSys.Core.Components;
using _3S.CoDeSys.Core.SystemInstances;
using _3S.CoDeSys.ProjectArchive;
using Xunit;

namespace Renvenia.IntegrationPlugIn.Tests
{
    /// <summary>The export command, and opening the archives it makes, in the test's own host.</summary>
    public class ArchiveTests
    {
        /// <summary>
        /// Extra objects: a visualization under App, and two further devices, each with its own
        /// logic and application; only Drive's id is the one the test's description carries.
        /// </summary>
        private const string MORE = @"
  <object guid=""00000000-0000-0000-0000-000000000020"" parent=""00000000-0000-0000-0000-000000000004"" name=""Visu Manager"" type=""visualmanager""/>
  <object guid=""00000000-0000-0000-0000-000000000021"" parent=""00000000-0000-0000-0000-000000000020"" name=""MainVisu"" type=""visualization"">lamp</object>
  <object guid=""00000000-0000-0000-0000-000000000030"" name=""Drive"" type=""device""><identification type=""4096"" id=""4711 0001"" version=""1.0""/></object>
  <object guid=""00000000-0000-0000-0000-000000000031"" parent=""00000000-0000-0000-0000-000000000030"" name=""Logic"" type=""plclogic""/>
  <object guid=""00000000-0000-0000-0000-000000000032"" parent=""00000000-0000-0000-0000-000000000031"" name=""DriveApp"" type=""application""/>
  <object guid=""00000000-0000-0000-0000-000000000040"" name=""Foreign"" type=""device""><identification type=""4096"" id=""0815 0002"" version=""1.0""/></object>
  <object guid=""00000000-0000-0000-0000-000000000041"" parent=""00000000-0000-0000-0000-000000000040"" name=""Logic"" type=""plclogic""/>
  <object guid=""00000000-0000-0000-0000-000000000042"" parent=""00000000-0000-0000-0000-000000000041"" name=""ForeignApp"" type=""application""/>
";

        /// <summary>
        /// Reads the Guid from the type's TypeGuidAttribute; on a type without one the cast yields
        /// null and reading Guid throws.
        /// </summary>
        private static Guid CategoryGuid(Type category)
        {
            return ((TypeGuidAttribute)Attribute.GetCustomAttribute(category, typeof(TypeGuidAttribute))).Guid;
        }

        /// <summary>
        /// The document is fully loaded before both usings close the stream and the zip, so the
        /// caller can still use it; a missing entry makes GetEntry return null and Open throw.
        /// </summary>
        private static XmlDocument Manifest(string stArchive)
        {
            using (ZipArchive zip = ZipFile.OpenRead(stArchive))
            using (Stream stream = zip.GetEntry("manifest.xml").Open())
            {
                XmlDocument manifest = new XmlDocument();
                manifest.Load(stream);
                return manifest;
            }
        }

        [Fact]
        public void ExportFromTheMenu_WritesTheBootFilesOfTheFirstMatchingDeviceAndTheArchive()
        {
            Files files = new Files();
            string project = files.Project("p.project", stMore: MORE);
            // Stale content in the destination, a file and a nested folder, which the export must
            // clear: the listing below finds neither.
            files.Write("out/old.txt", "old");
            files.Write("out/old/old.txt", "old");
            ToolStripMenuItem category = InProcessHost.Run(() => InProcessHost.Frame.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Configuration Program 7050xx"));
            ToolStripMenuItem export = (ToolStripMenuItem)category.DropDownItems[0];
            // Opening and closing the drop-down before reading Enabled lets any state the menu
            // refreshes on opening be current; the whole probe runs on the host's UI thread.
            Func<bool> enabled = () => InProcessHost.Run(() => { category.ShowDropDown(); category.HideDropDown(); return export.Enabled; });
            InProcessHost.Execute(Common.GUID_FILEOPENCOMMAND, new[] { project });
            // A project opened through the file-open command, not by message, leaves the export
            // disabled.
            Assert.False(enabled());

            // The Drive device matches the description installed by the message, Controller the customer prefix;
            // only Controller's application is exported, with the child application built with it.
            Assert.Equal(1, InProcessHost.Send("project=" + project + "|destfolder=" + files["out"] + "|devdesc=" + files.Description("drive.xml", "4711 0001", "")));
            Assert.True(enabled());
            Assert.Equal("Export project archive", export.Text);
            Assert.StartsWith("Writes the boot application files", InProcessHost.Run(() => export.ToolTipText));
            // PerformClick raises the click on the UI thread, and the checks below run only after
            // Run has returned.
            InProcessHost.Run(() => export.PerformClick());

            // Only the exported application, its child and the visualization under App come out
            // beside the archive; nothing of DriveApp or ForeignApp.
            Assert.Equal(new[] { "App.app", "Child.app", "MainVisu.visu", "p.projectarchive" },
                Directory.GetFiles(files["out"]).Select(Path.GetFileName).OrderBy(f => f).ToArray());
            Assert.Empty(Directory.GetDirectories(files["out"]));
            // The description gave an empty fixed application name, and App's code still reads
            // App.GVL.y.
            Assert.Contains("x := App.GVL.y;", File.ReadAllText(files["out/App.app"]));
            XmlDocument manifest = Manifest(files["out/p.projectarchive"]);
            Assert.Equal("p.project", manifest.DocumentElement.GetAttribute("project"));
            XmlElement item = (XmlElement)manifest.SelectSingleNode("/archive/item");
            Assert.Single(manifest.SelectNodes("/archive/item"));
            // The single item is a device description: its category equals the Guid on
            // DeviceDescriptionArchiveCategory, and its id joins type, id and version by slashes,
            // 2.0 being the description's version, not the project's 1.0.
            Assert.Equal(CategoryGuid(typeof(DeviceDescriptionArchiveCategory)), new Guid(item.GetAttribute("category")));
            Assert.Equal("4096/4711 0001/2.0", item.GetAttribute("id"));
            Assert.True(InProcessHost.PlugIn.ArchiveUpToDate);
        }

        [Fact]
        public void Export_WhenTheArchiveServiceFails_EmptiesTheFolderAndThrows()
        {
            Files files = new Files();
            string project = files.Project("a/p.project");
            Assert.Equal(1, InProcessHost.Send("project=" + project + "|destfolder=" + files["out"]));
            // Removing the project's folder after the message makes the archive service fail
            // during the export.
            Directory.Delete(files["a"], true);
            try
            {
                Exception raised = InProcessHost.Execute(RenveniaExportArchiveCommand.Guid, new string[0]);

                Assert.StartsWith("The project archive could not be exported: ", raised.Message);
                Assert.Contains("p.project", raised.Message);
                Assert.Empty(Directory.GetFileSystemEntries(files["out"]));
                Assert.False(InProcessHost.PlugIn.ArchiveUpToDate);
            }
            finally
            {
                // Recreated whether or not the assertions pass, since all tests share one host.
                Directory.CreateDirectory(files["a"]);
            }
        }

        [Fact]
        public void Export_IntoTheProjectsOwnFolder_KeepsTheProjectAndTheFilesBesideIt()
        {
            Files files = new Files();
            string project = files.Project("p.project");
            files.Write("docs/notes.txt", "mine");
            // Without destfolder the export goes into the project's own folder, where the archive can't be written.
            Directory.CreateDirectory(files["p.projectarchive"]);
            Assert.Equal(1, InProcessHost.Send("project=" + project));
            try
            {
                Exception raised = InProcessHost.Execute(RenveniaExportArchiveCommand.Guid, new string[0]);

                Assert.StartsWith("The project archive could not be exported: ", raised.Message);
                // Though the export fails with the project's own folder as destination, neither
                // the project nor an unrelated file beside it is removed.
                Assert.True(File.Exists(project));
                Assert.Equal("mine", File.ReadAllText(files["docs/notes.txt"]));
            }
            finally
            {
                Directory.Delete(files["p.projectarchive"]);
            }
        }

        [Fact]
        public void ExportBatch_RejectsArguments()
        {
            // Execute hands back the exception the command raised instead of letting it escape, so
            // its type can be asserted.
            Assert.IsType<ArgumentNullException>(InProcessHost.Execute(RenveniaExportArchiveCommand.Guid, null));
            Exception raised = InProcessHost.Execute(RenveniaExportArchiveCommand.Guid, new[] { "x" });
            Assert.IsType<BatchTooManyArgumentsException>(raised);
            Assert.Contains("renvenia export project archive", raised.Message);
        }

        [Fact]
        public void OpenArchive_ExtractsTheExportedArchiveIntoTempAndOpensIt()
        {
            Files files = new Files();
            Assert.Equal(1, InProcessHost.Send("project=" + files.Project("p.project") + "|destfolder=" + files["out"]));
            InProcessHost.Execute(RenveniaExportArchiveCommand.Guid, new string[0]);

            // The archive is extracted into a Temp folder beside it, here out/Temp, and the
            // project found there is opened; the destfolder in the same message becomes the new
            // destination.
            Assert.Equal(1, InProcessHost.Send("archive=" + files["out/p.projectarchive"] + "|destfolder=" + files["out2"]));

            Assert.Equal(files["out/Temp/p.project"], InProcessHost.Run(() => Engine.Projects.PrimaryProject.Path));
            Assert.Equal("p", InProcessHost.PlugIn.ProjectName);
            Assert.Equal(files["out2"], InProcessHost.PlugIn.DestinationPath);
        }

        [Fact]
        public void OpenArchive_ExtractsAdditionalFilesAndOverwritesOnlyAsAsked()
        {
            Files files = new Files();
            string project = files.Project("p.project");
            string archive = files["p.projectarchive"];
            Assert.Equal(1, InProcessHost.Send("project=" + project + "|destfolder=" + files["out"]));
            // Builds the archive directly through the host's archive service, with no archive
            // items and extra.txt as an additional file.
            InProcessHost.Run(() =>
            {
                IProjectArchiveService service = (IProjectArchiveService)ComponentManager.Singleton.CreateInstance(Common.PROJECTARCHIVESERVICEGUID);
                using (FileStream stream = File.Create(archive))
                    service.CreateArchiveFile(Engine.Projects.PrimaryProject.Handle, true, new IProjectArchiveItem[0], new[] { files.Write("extra.txt", "extra") }, "", stream);
            });

            // The archive lies in the folder's root, so extraction lands in Temp there;
            // extractaddfiles=false extracts the project alone.
            Assert.Equal(1, InProcessHost.Send("archive=" + archive + "|extractaddfiles=false"));
            Assert.True(File.Exists(files["Temp/p.project"]));
            Assert.False(File.Exists(files["Temp/extra.txt"]));

            files.Write("Temp/extra.txt", "mine");
            // overwrite=false keeps an existing extracted file, while the plain message after it
            // overwrites.
            Assert.Equal(1, InProcessHost.Send("archive=" + archive + "|overwrite=false"));
            Assert.Equal("mine", File.ReadAllText(files["Temp/extra.txt"]));

            Assert.Equal(1, InProcessHost.Send("archive=" + archive));
            Assert.Equal("extra", File.ReadAllText(files["Temp/extra.txt"]));

            // A file that is no zip answers 3 instead of 1.
            Assert.Equal(3, InProcessHost.Send("archive=" + files.Write("broken.projectarchive", "no zip")));
        }
    }
}
