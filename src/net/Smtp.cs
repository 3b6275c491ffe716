/*
 * Builds one mail message from plain strings and sends it over SMTP, with optional credentials and
 * in-memory attachments. The client and the message are both disposed when the send completes or
 * throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;

namespace com.galnotia.sw.core.net
{
    public static class Smtp
    {
        public static async Task SendAsync(string[] to, string[] cc, string[] bcc, string from, string message, string subject, string host, string port, string userId, string password, IList<SmtpAttachment> attachments = null)
        {
            // From, message and subject must be non-blank. The to, cc and bcc arrays are
            // enumerated directly, so callers pass empty arrays rather than null.
            if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(message) || string.IsNullOrWhiteSpace(subject)) throw new ArgumentNullException();

            using (var smtpClient = new SmtpClient())
            {
                smtpClient.Host = host;
                // The port arrives as text, so a non-numeric value throws FormatException before
                // anything is sent.
                smtpClient.Port = Int32.Parse(port);

                // Credentials are set only when both the user and the password are non-blank;
                // otherwise the client keeps its defaults.
                if (!string.IsNullOrWhiteSpace(userId) && !string.IsNullOrWhiteSpace(password))
                    smtpClient.Credentials = new NetworkCredential(userId, password);

                var fromAddress = new MailAddress(from, "Reports Engine");

                // Select is lazy, so each MailAddress is built inside the matching foreach below,
                // and a malformed address throws there.
                var toAddresses = to.Select(str => new MailAddress(str));
                var ccAddresses = cc.Select(str => new MailAddress(str));
                var bccAddresses = bcc.Select(str => new MailAddress(str));

                using (var mailMessage = new MailMessage())
                {
                    mailMessage.Body = message;
                    mailMessage.Subject = subject;
                    mailMessage.From = fromAddress;

                    foreach (var toAddr in toAddresses)
                        mailMessage.To.Add(toAddr);

                    foreach (var ccAddr in ccAddresses)
                        mailMessage.CC.Add(ccAddr);

                    foreach (var bccAddr in bccAddresses)
                        mailMessage.Bcc.Add(bccAddr);

                    if (attachments != null && attachments.Any())
                    {
                        foreach (var attachment in attachments)
                        {
                            // Each stream wraps the attachment bytes and is disposed along with
                            // the message. A null Name becomes an empty file name through
                            // string.Format.
                            var mailAttachment = new Attachment(new MemoryStream(attachment.Data), string.Format("{0}", attachment.Name));
                            mailMessage.Attachments.Add(mailAttachment);
                        }
                    }

                    await smtpClient.SendMailAsync(mailMessage);
                }
            }
        }

        public class SmtpAttachment
        {
            public byte[] Data { get; set; }
            public string Extension { get; set; }
            public string Name { get; set; }
        }
    }
}
