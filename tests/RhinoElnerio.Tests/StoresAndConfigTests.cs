/*
 * Two tests that run the real config and lesson stores against the application-data folder, then
 * inspect the files they write and read the values back.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using RhinoElnerio.AI;
using Xunit;

namespace RhinoElnerio.Tests
{
    [Collection("Rhino")]
    public class StoresAndConfigTests
    {
        [Fact]
        public void ConfigIsSavedUnderApplicationDataWithSecretsEncryptedAndReadBack()
        {
            var config = new AIConfig { AuthMode = "byok", ByokApiKey = "sk-test-secret-123", MaxTurns = 12 };
            config.Save();

            var path = Path.Combine(TestEnvironment.AppDataDir, "config.json");
            var json = File.ReadAllText(path);
            Assert.DoesNotContain("sk-test-secret-123", json);
            // The key must be stored with a DPAPI: prefix rather than as plain text; either
            // property spelling is accepted.
            Assert.StartsWith("DPAPI:", (string)JObject.Parse(json)["ByokApiKey"] ?? (string)JObject.Parse(json)["byok_api_key"]);

            // Loading decrypts the key again, and the other settings come back unchanged.
            var loaded = AIConfig.Load();
            Assert.Equal("sk-test-secret-123", loaded.ByokApiKey);
            Assert.Equal("byok", loaded.AuthMode);
            Assert.Equal(12, loaded.MaxTurns);
        }

        [Fact]
        public void SavedLessonIsMatchedByAMessageThatMentionsIt()
        {
            // A lessons file that cannot be read is kept as a copy before the save replaces it.
            const string unreadable = "{\"lessons\":[]}";
            Directory.CreateDirectory(TestEnvironment.AppDataDir);
            File.WriteAllText(Path.Combine(TestEnvironment.AppDataDir, "lessons.json"), unreadable);
            // Clears the store's private static cache so Save reads the file written above instead
            // of lessons kept from an earlier test.
            typeof(LessonStore).GetField("_cache", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            var lesson = LessonStore.Save("tip", "fillet edges", "Fillet radius must be smaller than the shortest edge", new[] { "fillet" });
            Assert.Contains(Directory.GetFiles(TestEnvironment.AppDataDir, "lessons.json.*.bak"), f => File.ReadAllText(f) == unreadable);

            // The message shares the word fillet with the lesson's trigger and tag; the unrelated
            // message below shares neither.
            var matches = LessonStore.Match("Please fillet the edges of this box");

            Assert.Contains(matches, l => l.Id == lesson.Id);
            Assert.DoesNotContain(LessonStore.Match("unrelated words about colours"), l => l.Id == lesson.Id);
            // The new lesson's id is written to lessons.json.
            Assert.Contains(lesson.Id, File.ReadAllText(Path.Combine(TestEnvironment.AppDataDir, "lessons.json")));
        }
    }
}
