/*
 * Builds the HTML bodies of the account emails. Each public method writes one message's heading
 * and paragraph and passes them through the shared Page frame.
 */
namespace DataLayer.EmailTemplatesHTML.UserEmailNotification
{
    public static class UserEmailTemplates
    {
        /// <summary>
        /// All four emails go through this frame, so changing it changes every email. The heading
        /// and body are inserted exactly as given.
        /// </summary>
        private static string Page(string heading, string body) => $"<html><body><h2>{heading}</h2>{body}</body></html>";

        public static string Code(string code) => Page("Your one-time code", $"<p>Your code is <b>{code}</b>. It expires in 10 minutes.</p>");

        public static string VerificationLink(string link) => Page("Verify your account", $"<p>Open this link to verify your account: <a href=\"{link}\">{link}</a></p>");

        public static string Invitation(string link) => Page("You are invited", $"<p>Open this link to set up your profile: <a href=\"{link}\">{link}</a></p>");

        /// <summary>
        /// Takes the links as ready-made markup and places them inside a single paragraph.
        /// </summary>
        public static string ReportReady(string links) => Page("Your report is ready", $"<p>{links}</p>");
    }
}
