/*
 * Checks a client-supplied target against the listener identity and the active document. It
 * returns null when the target matches, or otherwise a RequestLedger failure from the first check
 * that fails: shape, listener, serial range, open document, active document.
 */
using System;
using Newtonsoft.Json.Linq;
namespace RhinoElnerio;

static class BridgeTarget {
    internal static string Validate(JObject target, string boot, uint? active, Func<uint, bool> exists) {
        if (target == null) return null;
        // The renaming runs only when neither canonical key is present. A target holding just one
        // of them goes straight to the type checks.
        if (target["server_instance_id"] == null && target["document_serial"] == null) // the target as reported (capabilities, observed_target)
            target = new JObject { ["server_instance_id"] = target["instance_id"], ["document_serial"] = target["document_id"] };
        if (target["server_instance_id"]?.Type != JTokenType.String
            || target["document_serial"]?.Type != JTokenType.Integer) return RequestLedger.Failure(
            "INVALID_TARGET", "Expected listener identity and integer document serial.", "failed");
        if ((string)target["server_instance_id"] != boot) return RequestLedger.Failure(
            "LISTENER_CHANGED", "Listener identity changed. Refresh context before continuing.", "failed");
        long serial = target["document_serial"].Value<long>();
        // Zero, negatives and values such as 4294967296 are rejected before the cast to uint.
        if (serial <= 0 || serial > uint.MaxValue) return RequestLedger.Failure(
            "INVALID_TARGET", "Document serial is outside the valid range.", "failed");
        uint document = (uint)serial;
        if (!exists(document)) return RequestLedger.Failure(
            "DOCUMENT_CLOSED", "Target document closed. Refresh context before continuing.", "failed");
        // A null active serial, meaning no active document, never equals the target and so fails
        // here.
        if (active != document) return RequestLedger.Failure(
            "DOCUMENT_CHANGED", "Active document changed. Refresh context before continuing.", "failed");
        return null;
    }
}
