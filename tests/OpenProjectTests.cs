/*
 * Drives the example host through Example.Run with a list of installed versions and any number of
 * command strings, then checks the text it prints and the files it leaves behind. Each command is
 * a set of key=value pairs joined by "|", and each answer shows in the output as " -> code". Each
 * test builds its own Files: Project writes a project file, Write writes other text, and the
 * indexer turns a relative name into a path.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Renvenia.IntegrationPlugIn.Tests
{
    /// <summary>The plug-in's start, and opening projects by WM_COPYDATA, through the example.</summary>
    public class OpenProjectTests
    {
        [Fact]
        public void Start_PostsTheConnectMessageWithTheFrameAndTheFormHandle()
        {
            // Before 3.5.14 the frame form is found from its handle; a wrong handle leaves nothing posted.
            string output = Example.Run(new Files(), "3.5.9");

            // The window must be 0xffff and the message 0xc000; the three groups capture the hex
            // digits of the message, wParam and lParam.
            Match post = Regex.Match(output, @"PostMessage window=0xffff message=0x(\w+) wParam=0x(\w+) lParam=0x(\w+)");
            Assert.True(post.Success, output);
            Assert.Equal("c000", post.Groups[1].Value);
            Assert.NotEqual("0", post.Groups[2].Value);
            // wParam must be non-zero and differ from lParam, so the frame handle and the form
            // handle arrive as two separate values.
            Assert.NotEqual(post.Groups[2].Value, post.Groups[3].Value);
            // Exactly one post may occur, so a retry or a second connect would fail the test.
            Assert.Single(Regex.Matches(output, "PostMessage"));
        }

        [Theory]
        [InlineData("3.5.9", "3.5.9", true)]
        [InlineData("3.5.9,3.5.16", "3.5.16", false)]
        public void HostVersion_ExactOrNewestInstalled_ChoosesTheHandler(string stVersions, string stChosen, bool bOldHandler)
        {
            // The new handler opens in the conversion mode, so the host asks the user nothing.
            Files files = new Files();
            // Marks the project as version 3.5.5, older than every installed version here, so
            // opening it always requires a conversion.
            File.WriteAllText(files.Project("p.project"), File.ReadAllText(files["p.project"]).Replace("<project>", "<project version=\"3.5.5\">"));

            // The second argument is the comma-separated list of installed versions; with
            // "3.5.9,3.5.16" the newest, 3.5.16, is expected to handle the command.
            string output = Example.Run(files, stVersions, "project=" + files["p.project"] + "|destfolder=" + files["out"]);

            Assert.Contains(" -> 1", output);
            Assert.Equal(bOldHandler, output.Contains("Prompt: Convert the project"));
            // The project on disk now carries the chosen version, which shows it was converted and
            // saved.
            Assert.Contains("<project version=\"" + stChosen + "\"", File.ReadAllText(files["p.project"]));
        }

        [Theory]
        [InlineData("3.5.9")]
        [InlineData("3.5.16")]
        public void OpenProject_ReplacesTheOpenProject_SavingItOnlyWhenAsked(string stVersion)
        {
            Files files = new Files();
            string first = files.Project("a/first.project");
            string second = files.Project("b/second.project");
            string firstOriginal = File.ReadAllText(first);
            string secondOriginal = File.ReadAllText(second);
            files.Write("a/first.autosave", "autosave");
            // This options line turns on CreateBackup, which is why saving the first project
            // leaves a .backup file.
            files.Write("HostStub.User.options", "\\{A45C4DEC-304A-491c-BB07-0413896AA152}|CreateBackup|System.Boolean|True");

            string output = Example.Run(files, stVersion,
                "project=" + first + "|destfolder=" + files["out"],
                "project=" + second + "|destfolder=" + files["out"] + "|saveopenedproject=true",
                "project=" + first + "|destfolder=" + files["out"] + "|saveopenedproject=false");

            // All three commands succeed: the first opens, the second replaces and saves, the
            // third replaces without saving.
            Assert.Equal(3, Regex.Matches(output, " -> 1").Count);
            // The first was saved when the second replaced it, after a backup of the file as it was.
            Assert.Equal(firstOriginal, File.ReadAllText(files["a/first.backup"]));
            // Saving removes the autosave file.
            Assert.False(File.Exists(files["a/first.autosave"]));
            // The second was closed unsaved.
            Assert.Equal(secondOriginal, File.ReadAllText(second));
            // No backup exists because the second project was never saved.
            Assert.False(File.Exists(files["b/second.backup"]));
            Assert.Contains("Success", File.ReadAllText(files["EvbeRex.log"]));
        }

        [Theory]
        [InlineData("3.5.9")]
        [InlineData("3.5.16")]
        public void BadCommands_AnswerTheirErrorCodes(string stVersion)
        {
            Files files = new Files();
            string project = files.Project("p.project");
            string broken = files.Write("broken.project", "<project><object");
            string text = files.Write("notes.txt", "not a project");

            string output = Example.Run(files, stVersion,
                "",
                "destfolder=" + files["out"],
                "project=" + project + "|archive=" + files["p.projectarchive"],
                "project=" + files["missing.project"],
                "project=" + project + "|devdesc=" + files["missing.xml"],
                "project=" + project + "|destfolder=" + project + "/out",
                "project=" + broken,
                "project=" + text,
                "project=" + project + "|destfolder=" + files["out"],
                "project=" + project + "|saveopenedproject=maybe");

            // Collects every answer code in the order the commands ran.
            string[] codes = Regex.Matches(output, @" -> (\d+)").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            // Codes pair with the commands in order. For example, the empty command answers 13,
            // the missing project 8, the broken XML 2, and the valid command 1. The unparseable
            // saveopenedproject value answers 11, the same code as the text file.
            Assert.Equal(new[] { "13", "15", "16", "8", "9", "10", "2", "11", "1", "11" }, codes);
            // The open project stays open after the last answer and is still exported when the host exits.
            Assert.True(File.Exists(files["out/p.projectarchive"]));
        }
    }
}
