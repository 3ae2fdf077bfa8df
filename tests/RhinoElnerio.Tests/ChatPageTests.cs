/*
 * Drives a separate Rhino process through RhinoSession to check how the chat page's links are
 * answered, by typing commands and waiting for the lines the web view prints. OpenPage is the
 * shared start: it shows the panel, reads the web view's number from the output to build the "nav
 * N " prefix, and sends the ready link. Each test then types links with that prefix. The position
 * each WaitFor returns is passed as the starting point of the next wait, so every answer must
 * appear after the one before it. Saved state is checked in config.json under the session's app
 * data dir.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RhinoElnerio.Tests
{
    /// <summary>The chat panel's page in Rhino.exe: its links followed with the nav word, the panel's answers printed by the web view.</summary>
    public class ChatPageTests
    {
        /// <summary>Opens the panel and signals ready as the page does once loaded; returns "nav N " for the panel's web view.</summary>
        private static string OpenPage(RhinoSession rhino)
        {
            rhino.WaitFor("Panels registered");
            rhino.Type("Elnerio", "show");
            rhino.WaitFor(" WebView file:");
            // The regex captures the digits just before " WebView file:", so output "3 WebView
            // file:..." gives the prefix "nav 3 ", with a trailing space before the link.
            var nav = "nav " + Regex.Match(rhino.Output, @"(\d+) WebView file:").Groups[1].Value + " ";
            rhino.Type(nav + "rhinoaurox://ready/");
            rhino.WaitFor("[WebView] showSystemMessage(\"Elnerio ready.\")");
            return nav;
        }

        [Fact]
        public void ReadyKeepsThePanelOnThePageAndTheModeLinksSaveTheMode()
        {
            using var rhino = new RhinoSession();
            var opened = DateTime.UtcNow;
            var nav = OpenPage(rhino);
            rhino.Type(nav + "rhinoaurox://togglemode/");
            // Keeping this position makes the setmode wait below match only output printed after
            // the toggle's answer, not an earlier setMode line.
            int toggled = rhino.WaitFor("[WebView] setMode('gh')");
            rhino.Type(nav + "rhinoaurox://setmode/consult");
            rhino.WaitFor("[WebView] setMode('consult')", toggled);

            // Waits until 9 seconds after opening, so the start-up watchdog has had its chance
            // before exit. If 4 s have passed, this sleeps 5 s; if more than 9 s have passed, it
            // sleeps not at all. The assert then shows the ready link kept the page and the native
            // UI was never loaded.
            var pastWatchdog = opened.AddSeconds(9) - DateTime.UtcNow;
            if (pastWatchdog > TimeSpan.Zero) Thread.Sleep(pastWatchdog);
            var output = rhino.Exit();
            Assert.DoesNotContain("Loading compatibility UI.", output);
            // The last mode link sent was consult, so the saved preferred_mode must be consult and
            // not the gh set by the toggle.
            Assert.Equal("consult", (string)JObject.Parse(File.ReadAllText(Path.Combine(rhino.AppDataDir, "config.json")))["preferred_mode"]);
        }

        [Fact]
        public void SendRunsATurnWhoseBlockTheBlocksLinkLists()
        {
            using var provider = new StandInServer("AiProvider/ai_provider.py");
            using var rhino = new RhinoSession();
            Directory.CreateDirectory(rhino.AppDataDir);
            // The config is written before OpenPage so the panel reads it on start. Auto context
            // is turned off here.
            File.WriteAllText(Path.Combine(rhino.AppDataDir, "config.json"), new JObject
            {
                ["auth_mode"] = "byok", ["byok_base_url"] = provider.BaseUrl + "/v1", ["byok_api_key"] = "sk-test", ["enable_auto_context"] = false,
            }.ToString());
            var nav = OpenPage(rhino);

            // The second step refers to the first step's output through "$b.id", so the block is
            // built from the box just added.
            rhino.Type(nav + "rhinoaurox://send/execute_plan {\"plan\":{\"steps\":[{\"id\":\"b\",\"tool\":\"add_box\",\"args\":{\"corner\":[0,0,0],\"x\":1,\"y\":1,\"z\":1}},"
                + "{\"tool\":\"create_block_definition\",\"args\":{\"name\":\"Crate\",\"object_ids\":[\"$b.id\"],\"base_point\":[0,0,0]}}]}}");
            int sent = rhino.WaitFor("[WebView] addUserMessage(\"execute_plan");
            // The inner wait finds the tool result after the user message; the outer wait finds
            // the rating line after that result.
            int answered = rhino.WaitFor("[WebView] showResponseRating(false)", rhino.WaitFor("[WebView] appendAssistantText(\"Tool result: ", sent));
            rhino.Type(nav + "rhinoaurox://get-blocks/");
            // The blocks link must list exactly one block, Crate, with one instance, and only
            // after the turn was answered.
            rhino.WaitFor("[WebView] populateBlocks('[{\"name\":\"Crate\",\"count\":1}]')", answered);
            rhino.Exit();
        }

        [Fact]
        public void LessonsViewportAttachAndRatingAnswerTheirLinks()
        {
            using var rhino = new RhinoSession();
            rhino.WaitFor("Panels registered");
            // Adds a lesson through the command line before the panel opens, so the learn link has
            // one to list.
            rhino.Type("ElnerioLearn", "Add", "Always extend cutters 1mm past target", "Correction");
            rhino.WaitFor("Lesson saved!");
            var nav = OpenPage(rhino);

            rhino.Type(nav + "rhinoaurox://learn/");
            int listed = rhino.WaitFor("[WebView] showLearnPanel([{\"Id\":\"");
            // The returned position lies just past the matched text, where the lesson's Id value
            // begins; its first 8 characters are sent as the id to delete.
            var lesson = rhino.Output.Substring(listed, 8);
            rhino.Type(nav + "rhinoaurox://deletelesson/" + lesson);
            // An empty list after the delete shows the lesson is gone.
            int deleted = rhino.WaitFor("[WebView] showLearnPanel([])", listed);

            rhino.Type(nav + "rhinoaurox://capture-attach/");
            int attached = rhino.WaitFor("[WebView] showVpPreview('/9j/", deleted);
            // A detailed rating of 4 with two text fields. With telemetry not enabled, the answer
            // is a toast asking the user to enable it.
            rhino.Type(nav + "rhinoaurox://rate-detailed/4|accurate|fine");
            rhino.WaitFor("[WebView] showToast('Thanks! Enable telemetry in Settings to share feedback.')", attached);
            rhino.Exit();
        }
    }
}
