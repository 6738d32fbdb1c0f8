/*
 * Checks the device update that a devdesc in the message sets off. The project's matching device
 * and its module are replaced by the description's versions with channel settings carried over,
 * and the application is renamed to the description's fixed name by a project-wide find and
 * replace. Failures answer with distinct numeric codes and must leave the plug-in able to run the
 * next update. The last two tests drive the search matcher on its own and the host's replace-all
 * in the shared host.
 */
using System;
using System.Linq;
using System.Xml;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.Core.SystemInstances;
using Xunit;

namespace Renvenia.IntegrationPlugIn.Tests
{
    /// <summary>Updating the device by WM_COPYDATA, and the find and replace that renames its application.</summary>
    public class DeviceTests
    {
        /// <summary>
        /// Adds a device whose id differs from the description's, which must stay untouched, and a
        /// top-level text object outside App that still refers to App.
        /// </summary>
        private const string MORE = @"
  <object guid=""00000000-0000-0000-0000-000000000040"" name=""Foreign"" type=""device""><identification type=""4096"" id=""0815 0002"" version=""1.0""/>
    <parameters><param id=""1"" description=""Speed""/></parameters></object>
  <object guid=""00000000-0000-0000-0000-000000000050"" name=""GVL_Use"" type=""text"">r := App.GVL.level;</object>
";

        [Theory]
        [InlineData("3.5.9")]
        [InlineData("3.5.16")]
        public void UpdateDevice_UpdatesTheMatchingDeviceAndCarriesTheChannelsOver(string stVersion)
        {
            Files files = new Files();
            string project = files.Project("p.project", stMore: MORE);

            string output = Example.Run(files, stVersion, "project=" + project + "|destfolder=" + files["out"] + "|devdesc=" + files.Description("d.xml"));

            Assert.Contains(" -> 1", output);
            // The updated device is found under the name element of the description.
            XmlElement device = files.Object("p.project", "Controller V2");
            Assert.Equal("2.0", ((XmlElement)device.SelectSingleNode("identification")).GetAttribute("version"));
            Assert.Equal(new[] { "Speed (rpm)", "Operating mode" }, device.SelectNodes("parameters/param").Cast<XmlElement>().Select(p => p.GetAttribute("description")));
            XmlElement foreign = files.Object("p.project", "Foreign");
            Assert.Equal("1.0", ((XmlElement)foreign.SelectSingleNode("identification")).GetAttribute("version"));
            Assert.Equal("Speed", ((XmlElement)foreign.SelectSingleNode("parameters/param")).GetAttribute("description"));
            // The application is renamed, and "App." is rewritten everywhere, inside other words too.
            Assert.NotNull(files.Object("p.project", "PLC_App"));
            Assert.Equal("x := PLC_App.GVL.y; z := MyPLC_App.q;\nw := Other.PLC_App.v;", files.Object("p.project", "PLC_PRG").InnerText);
            Assert.Equal("r := PLC_App.GVL.level;", files.Object("p.project", "GVL_Use").InnerText);
            // The old module is replaced; its manual address, descriptions, mappings and AlwaysMapping are carried over.
            Assert.Null(files.Object("p.project", "Inputs"));
            XmlElement module = (XmlElement)files.Object("p.project", "Inputs V2").SelectSingleNode("connector");
            Assert.Equal("true", module.GetAttribute("alwaysmapping"));
            XmlElement manual = (XmlElement)module.SelectSingleNode("param[@id='10']");
            Assert.Equal(new[] { "%IX7.0", "false", "Level switch" }, new[] { manual.GetAttribute("iec"), manual.GetAttribute("automatic"), manual.GetAttribute("description") });
            // The mapping still names App.GVL.level although App became PLC_App, so mapping
            // variables are left out of the rename.
            Assert.Equal("App.GVL.level", ((XmlElement)manual.SelectSingleNode("mapping")).GetAttribute("variable"));
            Assert.Equal("true", ((XmlElement)manual.SelectSingleNode("mapping")).GetAttribute("create"));
            XmlElement automatic = (XmlElement)module.SelectSingleNode("param[@id='11']");
            // Automatic channel 11 takes the description's address %IX0.1 instead of %IX7.1 but
            // keeps the project's text Door; manual channel 10 kept both address and text.
            Assert.Equal(new[] { "%IX0.1", "true", "Door" }, new[] { automatic.GetAttribute("iec"), automatic.GetAttribute("automatic"), automatic.GetAttribute("description") });
        }

        [Fact]
        public void UpdateDevice_Failures_AnswerTheirCodesAndLeaveNoUpdateRunning()
        {
            Files files = new Files();
            string project = files.Project("p.project", stMore: @"<object guid=""00000000-0000-0000-0000-000000000060"" parent=""00000000-0000-0000-0000-000000000003"" name=""Taken"" type=""text""/>");
            string twoM1 = @"<module moduleid=""M1"" name=""A""/><module moduleid=""M1"" name=""B""/>";
            // Each call sends the same project and destination with a different description file.
            Func<string, long> update = stDescription => InProcessHost.Send("project=" + project + "|destfolder=" + files["out"] + "|devdesc=" + stDescription);

            // A file holding no device description answers 4; two modules with the same moduleid
            // M1 answer 5.
            Assert.Equal(4, update(files.Write("nothing.xml", "<catalog/>")));
            Assert.Equal(5, update(files.Description("twice.xml", stModules: twoM1)));
            Assert.False(InProcessHost.Run(() => new UpdateParameterFactory().GetMatch(null, null)));
            // The fixed application name is taken by another object under the PLC logic, so the rename fails.
            Assert.Equal(18, update(files.Description("taken.xml", stFixedAppName: "Taken")));
            // After three failures a valid description still answers 1 and renames App, so no
            // failed update was left in progress.
            Assert.Equal(1, update(files.Description("d.xml")));
            Assert.NotNull(files.Object("p.project", "PLC_App"));
        }

        [Fact]
        public void SimpleSearchMatcher_FindsByCaseWholeWordAndDirection()
        {
            int nOffset = 0;
            int nLength;
            string stReplacement;
            // foo starts at 0 (as Foo), 6, 13 (inside xfoo, not a whole word) and 19.
            string block = "Foo.a foo.b xfoo.c foo.d";

            // The three flags are match case, whole word and search up; case-insensitive foo.
            // matches Foo. at 0 with length 4, and the replacement is handed back.
            Assert.True(new SimpleSearchMatcher("foo.", "bar.", false, false, false).NextMatch(block, ref nOffset, out nLength, out stReplacement));
            Assert.Equal(new object[] { 0, 4, "bar." }, new object[] { nOffset, nLength, stReplacement });
            nOffset = 0;
            Assert.True(new SimpleSearchMatcher("foo", "bar", true, false, false).NextMatch(block, ref nOffset, out nLength, out stReplacement));
            Assert.Equal(6, nOffset);
            // Forward from 7 with case and whole word, 13 is passed over because of the x before
            // it, landing on 19.
            nOffset = 7;
            Assert.True(new SimpleSearchMatcher("foo", "bar", true, true, false).NextMatch(block, ref nOffset, out nLength, out stReplacement));
            Assert.Equal(19, nOffset);
            nOffset = 18;
            // Searching up from 18 returns the nearest start before it, 13; with whole word it
            // passes 13 and lands on 6.
            Assert.True(new SimpleSearchMatcher("foo", "bar", false, false, true).NextMatch(block, ref nOffset, out nLength, out stReplacement));
            Assert.Equal(13, nOffset);
            nOffset = 18;
            Assert.True(new SimpleSearchMatcher("foo", "bar", false, true, true).NextMatch(block, ref nOffset, out nLength, out stReplacement));
            Assert.Equal(6, nOffset);
            nOffset = 20;
            // From 20 no whole-word foo follows, so the call answers false and sets the offset to
            // -1.
            Assert.False(new SimpleSearchMatcher("foo", "bar", true, true, false).NextMatch(block, ref nOffset, out nLength, out stReplacement));
            Assert.Equal(-1, nOffset);
        }

        [Fact]
        public void ReplaceAll_FindsTheNextMatchAfterAShorterReplacementInTheSameBlock()
        {
            Files files = new Files();
            // The GVL_Use text becomes four case-insensitive matches of ABC. within one block.
            string project = files.Project("p.project", stMore: MORE.Replace("r := App.GVL.level;", "abc.abc.abc.\nabc.x"));
            InProcessHost.Execute(Common.GUID_FILEOPENCOMMAND, new[] { project });

            string text = InProcessHost.Run(() =>
            {
                FindReplace.Singleton.FindWhat = "ABC.";
                FindReplace.Singleton.ReplaceWith = "x.";
                FindReplace.Singleton.MatchCase = false;
                FindReplace.Singleton.MatchWholeWord = false;
                FindReplace.Singleton.SearchUp = false;
                FindReplace.Singleton.Filter = new EntireProjectSearchFilter();
                // Each replacement shortens the block by two: after the first, x.abc.abc. has its
                // next match at 2, and resuming at the old offset 4 would skip it.
                FindReplace.Singleton.ReplaceAll();
                int nHandle = Engine.Projects.PrimaryProject.Handle;
                // Reads the object back through IFindReplace and takes its first searchable text
                // block.
                return ((IFindReplace)ObjectMgr.GetObjectToRead(nHandle, new Guid("00000000-0000-0000-0000-000000000050")).Object).GetSearchableTextBlocks()[0].Text;
            });

            Assert.Equal("x.x.x.\nx.x", text);
        }
    }
}
