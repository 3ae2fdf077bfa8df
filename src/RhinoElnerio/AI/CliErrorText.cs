using System.Text.RegularExpressions;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// Converts raw sub-CLI/provider error text into something the user can
    /// act on, instead of the multi-paragraph JSON dump those errors arrive
    /// as.  "Not found", "usage limit" and "auth" are named,
    /// while anything unrecognized passes through unchanged rather than being swallowed.
    /// </summary>
    public static class CliErrorText
    {
        private static readonly Regex NotFound = new Regex(
            @"failed to launch|not recognized as an internal or external command|cannot find the file|system cannot find|no such file|ENOENT",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex UsageLimit = new Regex(
            @"usage limit|rate limit|rate-limit|too many requests|\b429\b|quota|insufficient credits|out of credits|\b402\b|billing",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex Credentials = new Regex(
            @"\b401\b|\b403\b|unauthori[sz]ed|forbidden|invalid api key|invalid x-api-key|authentication|not logged in|please log ?in|login required|expired token|token (has )?expired|credentials",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>A ready-to-display error line for <paramref name="cliName"/>
        /// (e.g. "claude"), using whichever known pattern <paramref name="detail"/>
        /// matches; an unrecognized message is shortened and surfaced unchanged.</summary>
        public static string Describe(string cliName, string model, string detail)
        {
            string d = (detail ?? "").Trim();
            string unavailableModel = ModelCatalog.DescribeUnavailableModel(cliName, model, d);
            if (unavailableModel != null) return unavailableModel;
            if (NotFound.IsMatch(d))
                return cliName + " was not found. Install it, or set its path in Settings > Local CLI.";
            if (UsageLimit.IsMatch(d))
                return cliName + " reached a usage or rate limit with its provider. Your message was not completed; try again later or choose another model. Details: " + Shorten(d);
            if (Credentials.IsMatch(d))
                return cliName + " rejected its credentials. Review your " + cliName + " configuration; if it uses a login, sign in there. Details: " + Shorten(d);
            return cliName + " error: " + Shorten(d);
        }

        private static string Shorten(string text)
            => text.Length > 400 ? text.Substring(0, 400) + "…" : text;
    }
}
