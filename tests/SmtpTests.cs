/*
 * Sends real mail through a test server named by environment variables. The delivered message is
 * read from the maildir new folder to check recipient headers and the attachment. The test also
 * checks that a blank from address or subject throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using com.galnotia.sw.core.net;
using Xunit;

public class SmtpTests
{
    private static readonly string Host = Environment.GetEnvironmentVariable("TEST_HOST");
    private static readonly string Port = Environment.GetEnvironmentVariable("TEST_SMTP_PORT");

    [Fact]
    public async Task Mail_ReachesTheServerWithRecipientsAndAttachment()
    {
        string Subject = "Report " + Guid.NewGuid().ToString("N");
        var Attachment = new Smtp.SmtpAttachment { Name = "report.txt", Extension = "txt", Data = Encoding.UTF8.GetBytes("attached text") };

        // Argument order: to list, cc list, third recipient list, from, body, subject, host, port,
        // two values passed as null, then attachments.
        await Smtp.SendAsync(new[] { "ann@example.test", "bob@example.test" }, new[] { "cid@example.test" }, new[] { "dee@example.test" },
            "reports@example.test", "Body text", Subject, Host, Port, null, null, new[] { Attachment });

        // The random subject picks this run's message out of any others in the folder.
        string Mail = Directory.GetFiles(Path.Combine(Environment.GetEnvironmentVariable("TEST_SMTP_MAILDIR"), "new"))
            .Select(System.IO.File.ReadAllText).Single(x => x.Contains(Subject));
        Assert.Contains("ann@example.test", Mail.Split('\n').Single(x => x.StartsWith("To:")));
        Assert.Contains("bob@example.test", Mail.Split('\n').Single(x => x.StartsWith("To:")));
        Assert.Contains("cid@example.test", Mail.Split('\n').Single(x => x.StartsWith("Cc:")));
        // The third list's address is checked on the X-RcptTo line.
        Assert.Contains("dee@example.test", Mail.Split('\n').Single(x => x.StartsWith("X-RcptTo:")));
        Assert.Contains("report.txt", Mail);
        // The attachment body is expected as the Base64 encoding of its bytes.
        Assert.Contains(Convert.ToBase64String(Attachment.Data), Mail);
    }

    [Fact]
    public async Task Mail_WithABlankFromMessageOrSubjectThrows()
    {
        // A whitespace-only subject counts as blank and gives ArgumentNullException.
        await Assert.ThrowsAsync<ArgumentNullException>(() => Smtp.SendAsync(new[] { "a@example.test" }, new string[0], new string[0], "f@example.test", "Body", " ", Host, Port, null, null));
        await Assert.ThrowsAsync<ArgumentNullException>(() => Smtp.SendAsync(new[] { "a@example.test" }, new string[0], new string[0], "", "Body", "S", Host, Port, null, null));
    }
}
