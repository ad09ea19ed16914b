using Jalvivik.ObjectModule.Mailer;
using System.Net;

namespace Jalvivik.ObjectModule.MyKids.Reports.Builders
{
    /// <summary>
    /// Fills a generic e-mail template by plain replacement of its $$name$$ placeholders, like
    /// EmailBuilder does for the report e-mails. The body is HTML and goes in as it is.
    /// </summary>
    public class GenericEmailBuilder
    {
        public GenericEmailBuilder(string template)
        {
            Template = template;
        }

        public string Template { get; set; }

        public string ComposeEmail(GenericEmailInfo info)
        {
            // A null template or field becomes an empty string, so every placeholder is removed
            // rather than left in the mail.
            string email = Template ?? string.Empty;
            email = email.Replace("$$subject$$", WebUtility.HtmlEncode(info.Subject ?? string.Empty));
            email = email.Replace("$$title$$", info.Title ?? string.Empty);
            email = email.Replace("$$recipient$$", info.RecipientName ?? string.Empty);
            // The body goes in last, so any $$...$$ text inside it is not replaced again.
            email = email.Replace("$$body$$", info.HtmlBody ?? string.Empty);
            return email;
        }
    }
}
