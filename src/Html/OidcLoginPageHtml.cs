/*
 * Builds complete HTML pages as strings for the sign-in, consent and signed-out steps. Each public
 * method assembles a card in a StringBuilder and passes every caller-supplied text (client name,
 * error, scopes, hidden field names and values) through HtmlEncoder. RenderDocument then wraps the
 * card with the shared inline stylesheet and the button-disabling script. Hidden fields carry the
 * caller's request parameters back on submission, and the consent page adds the pending token.
 */
using System.Text;
using System.Text.Encodings.Web;

namespace Jalvavik.Api.Auth.Identity.Sso.Oidc.Html
{
    /// <summary>
    /// Renders the minimal, self-contained HTML required by an attached OAuth flow. This is
    /// deliberately plain HTML without an external stylesheet or script so the backend stays
    /// framework-agnostic (no dependency on any front-end build pipeline).
    /// </summary>
    internal static class OidcLoginPageHtml
    {
        /// <summary>
        /// RenderDocument inlines this unencoded, so it must never contain a closing style tag.
        /// </summary>
        private const string Style = @"
body{font-family:-apple-system,Segoe UI,Roboto,Helvetica,Arial,sans-serif;background:#f4f5f7;display:flex;min-height:100vh;align-items:center;justify-content:center;margin:0}
.card{background:#fff;border-radius:8px;box-shadow:0 1px 4px rgba(0,0,0,.15);padding:32px;width:340px}
h1{font-size:18px;margin:0 0 16px}
label{display:block;font-size:13px;margin:12px 0 4px;color:#333}
input[type=text],input[type=password]{width:100%;padding:8px;border:1px solid #ccc;border-radius:4px;box-sizing:border-box;font-size:14px}
button{width:100%;margin-top:18px;padding:10px;border:none;border-radius:4px;background:#2563eb;color:#fff;font-size:14px;cursor:pointer}
button.secondary{background:#e5e7eb;color:#111;margin-top:8px}
.error{background:#fef2f2;color:#b91c1c;border-radius:4px;padding:8px;font-size:13px;margin-bottom:12px}
.scopes{font-size:13px;color:#444;margin:8px 0 0;padding-left:18px}
";

        /// <summary>
        /// Small, self-contained progressive-enhancement snippet. It is purely cosmetic — the page
        /// works correctly without it (each button submits its own hidden jalvavik_consent value) — so
        /// it disables the submit button of a form once it is submitted to prevent a double submission on slow connections.
        /// </summary>
        private const string DisableButtonScript = @"
document.querySelectorAll('form').forEach(function (form) {
    form.addEventListener('submit', function () {
        var button = form.querySelector('button[type=submit]');
        if (button) { button.disabled = true; }
    });
});
";

        /// <summary>
        /// The form has no action attribute, so the browser posts jalvavik_username,
        /// jalvavik_password and the hidden fields back to the page's own URL.
        /// </summary>
        public static string RenderLogin(IReadOnlyDictionary<string, string> hiddenFields,
            string clientDisplayName, string error)
        {
            var body = new StringBuilder();
            body.Append("<div class=\"card\"><h1>Sign in to ").Append(Encode(clientDisplayName)).Append("</h1>");
            AppendError(body, error);
            body.Append("<form method=\"post\">");
            AppendHiddenFields(body, hiddenFields);
            body.Append("<label for=\"jalvavik_username\">Username or email</label>");
            body.Append("<input type=\"text\" id=\"jalvavik_username\" name=\"jalvavik_username\" autocomplete=\"username\" required>");
            body.Append("<label for=\"jalvavik_password\">Password</label>");
            body.Append("<input type=\"password\" id=\"jalvavik_password\" name=\"jalvavik_password\" autocomplete=\"current-password\" required>");
            body.Append("<button type=\"submit\">Sign in</button>");
            body.Append("</form></div>");
            return RenderDocument(body.ToString());
        }

        public static string RenderConsent(IReadOnlyDictionary<string, string> hiddenFields,
            string clientDisplayName, IEnumerable<string> scopes, string pendingToken, string? error)
        {
            // Copies the caller's fields with ordinal keys and then sets the pending token through
            // the indexer, so an existing jalvavik_pending_token entry is overwritten rather than
            // throwing.
            var combinedFields = new Dictionary<string, string>(hiddenFields, StringComparer.Ordinal)
            {
                ["jalvavik_pending_token"] = pendingToken,
            };

            var body = new StringBuilder();
            body.Append("<div class=\"card\"><h1>").Append(Encode(clientDisplayName))
                .Append(" wants to access your account</h1>");
            AppendError(body, error);
            body.Append("<ul class=\"scopes\">");
            // Each scope becomes one encoded list item; an empty sequence renders an empty list.
            foreach (var scope in scopes)
            {
                body.Append("<li>").Append(Encode(scope)).Append("</li>");
            }
            body.Append("</ul>");
            // The two forms carry identical hidden fields and differ only in jalvavik_consent, so
            // the button pressed decides approve or deny without needing script.
            body.Append("<form method=\"post\">");
            AppendHiddenFields(body, combinedFields);
            body.Append("<input type=\"hidden\" name=\"jalvavik_consent\" value=\"approve\">");
            body.Append("<button type=\"submit\">Allow</button>");
            body.Append("</form>");
            body.Append("<form method=\"post\">");
            AppendHiddenFields(body, combinedFields);
            body.Append("<input type=\"hidden\" name=\"jalvavik_consent\" value=\"deny\">");
            body.Append("<button type=\"submit\" class=\"secondary\">Deny</button>");
            body.Append("</form></div>");
            return RenderDocument(body.ToString());
        }

        /// <summary>
        /// Takes no input, so nothing here needs encoding.
        /// </summary>
        public static string RenderLoggedOut()
        {
            var body = new StringBuilder();
            body.Append("<div class=\"card\"><h1>You have been signed out</h1>");
            body.Append("<p style=\"font-size:14px;color:#444;margin:0\">You can now close this window.</p>");
            body.Append("</div>");
            return RenderDocument(body.ToString());
        }

        /// <summary>
        /// Null or empty errors produce no error box.
        /// </summary>
        private static void AppendError(StringBuilder body, string? error)
        {
            if (!string.IsNullOrEmpty(error))
            {
                body.Append("<div class=\"error\">").Append(Encode(error)).Append("</div>");
            }
        }

        private static void AppendHiddenFields(StringBuilder body, IReadOnlyDictionary<string, string> fields)
        {
            // Null values are skipped rather than sent as empty strings; names and values are both
            // encoded because they sit inside quoted attributes.
            foreach (var (name, value) in fields)
            {
                if (value is null)
                {
                    continue;
                }
                body.Append("<input type=\"hidden\" name=\"").Append(Encode(name)).Append("\" value=\"")
                    .Append(Encode(value)).Append("\">");
            }
        }

        /// <summary>
        /// The body is inserted unencoded, so callers must pass markup they have already encoded.
        /// The script comes after the body so the forms already exist when it queries them.
        /// </summary>
        private static string RenderDocument(string body) => $@"<!DOCTYPE html>
<html lang=""en"">
<head>
<meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1"">
<title>Sign in</title>
<style>{Style}</style>
</head>
<body>
{body}
<script>{DisableButtonScript}</script>
</body>
</html>";

        /// <summary>
        /// HtmlEncoder.Default escapes markup characters and quotes, and turns non-ASCII characters
        /// into numeric references; for example "a&lt;b" becomes "a&amp;lt;b".
        /// </summary>
        private static string Encode(string value) => HtmlEncoder.Default.Encode(value);
    }
}
