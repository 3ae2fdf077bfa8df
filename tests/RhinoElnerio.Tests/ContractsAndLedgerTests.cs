/*
 * Exercises ToolContracts.Validate, the schema in ToolDefinitions and RequestLedger. Validate
 * returns null for valid params and otherwise an error object with a code, an argument path and an
 * expected type; it also fills defaults into the object it is given. The ledger keys requests by
 * session and request id and compares a digest of the request's content to decide between a replay
 * and a conflict.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace RhinoElnerio.Tests
{
    public class ContractsAndLedgerTests
    {
        [Fact]
        public void ToolContractRejectsAWrongArgumentTypeAndFillsDefaults()
        {
            // A string id of "one" is rejected, while the numeric id 1 below passes. The error
            // path points at the exact bad field.
            var wrong = JObject.Parse(@"{""definition_id"":""gh1"",""connections"":[{""from"":{""id"":""one"",""param"":""N""},""to"":{""nickname"":""pt"",""param"":""X""}}]}");
            var error = ToolContracts.Validate("connect_gh_components", wrong);
            Assert.Equal("INVALID_PARAMS", (string)error["error_code"]);
            Assert.Equal("params.connections[0].from.id", (string)error["argument_path"]);

            // An endpoint with neither id nor nickname fails, expecting "endpoint ID or nickname".
            var noEndpoint = JObject.Parse(@"{""definition_id"":""gh1"",""connections"":[{""from"":{""param"":""N""},""to"":{""nickname"":""pt"",""param"":""X""}}]}");
            Assert.Equal("endpoint ID or nickname", (string)ToolContracts.Validate("connect_gh_components", noEndpoint)["expected_type"]);

            var good = JObject.Parse(@"{""definition_id"":""gh1"",""connections"":[{""from"":{""id"":1,""param"":""N""},""to"":{""nickname"":""pt"",""param"":""X""}}]}");
            Assert.Null(ToolContracts.Validate("connect_gh_components", good));
            // Validate added replace = false to the valid params in place.
            Assert.False((bool)good["replace"]);
        }

        [Fact]
        public void ToolDefinitionsCarryTheContractSchema()
        {
            var tool = AI.ToolDefinitions.GetAll().Find(t => (string)t["name"] == "connect_gh_components");
            Assert.NotNull(tool["input_schema"]["properties"]["connections"]["items"]["properties"]["from"]["anyOf"]);
        }

        [Fact]
        public void LedgerReplaysARepeatedRequestAndRefusesAConflictingOne()
        {
            var ledger = new RequestLedger();
            var request = JObject.Parse(@"{""command"":""create_point"",""params"":{""position"":[1,2,3]}}");
            // The digest does not depend on key order: the same command and params in another
            // order give the same value.
            var digest = RequestLedger.Digest(request);
            var reordered = RequestLedger.Digest(JObject.Parse(@"{""params"":{""position"":[1,2,3]},""command"":""create_point""}"));
            Assert.Equal(digest, reordered);

            // The first reserve succeeds; Update then records the request as completed along with
            // its reply.
            Assert.True(ledger.Reserve("s", "r1", digest, out _));
            ledger.Update("s", "r1", "completed", "{\"success\":true}");

            // The same id with the same digest is not reserved again, and the stored reply comes
            // back as the replay.
            Assert.False(ledger.Reserve("s", "r1", digest, out var replay));
            Assert.Equal("{\"success\":true}", replay);

            var other = RequestLedger.Digest(JObject.Parse(@"{""command"":""create_point"",""params"":{""position"":[9,9,9]}}"));
            // The same id with a different digest is refused with a REQUEST_ID_CONFLICT reply.
            Assert.False(ledger.Reserve("s", "r1", other, out var conflict));
            Assert.Equal("REQUEST_ID_CONFLICT", (string)JObject.Parse(conflict)["code"]);

            Assert.Equal("REQUEST_UNKNOWN", (string)JObject.Parse(ledger.Lookup("s", "never"))["code"]);
        }
    }
}
