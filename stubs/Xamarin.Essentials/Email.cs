// Stands in for Xamarin.Essentials.Email, EmailMessage and EmailAttachment: prints the mail the
// phone's mail app would open (to, subject, attached file names).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Email
    {
        /// <summary>
        /// This only prints the recipients, subject and attachment names, ignoring Body and
        /// BodyFormat, while Xamarin.Essentials opens the phone's mail app.
        /// </summary>
        public static Task ComposeAsync(EmailMessage aMessage)
        {
            Console.WriteLine("Email: the phone opens a mail to [{0}], subject \"{1}\", attachments [{2}]",
                string.Join(", ", aMessage.To),
                aMessage.Subject,
                string.Join(", ", aMessage.Attachments.Select(a => a.FileName)));
            return Task.CompletedTask;
        }
    }

    public class EmailMessage
    {
        public string Subject { get; set; }

        public string Body { get; set; }

        public EmailBodyFormat BodyFormat { get; set; }

        public List<string> To { get; set; } = new List<string>();

        public List<EmailAttachment> Attachments { get; set; } = new List<EmailAttachment>();
    }

    public class EmailAttachment
    {
        public EmailAttachment(string aFullPath)
        {
            FullPath = aFullPath;
            FileName = Path.GetFileName(aFullPath);
        }

        public string FullPath { get; }

        public string FileName { get; }
    }

    public enum EmailBodyFormat
    {
        PlainText = 0,
        Html = 1
    }
}
