/*
 * Runs one shared save, read and delete sequence against a local folder and against FTP and SFTP
 * servers named by environment variables. It then checks how keys are parsed and that a blank
 * string, a missing or unknown provider, or an SFTP connection without the fingerprint throws.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using com.galnotia.sw.core.io;
using Renci.SshNet.Common;
using Xunit;

public class DataProviderTests
{
    /// <summary>
    /// Builds the connection string from TEST_ environment variables, so the server tests depend on
    /// those naming a reachable host.
    /// </summary>
    private static string Server(string Provider, string PortVariable, string Path) =>
        "provider=" + Provider + ";host=" + Environment.GetEnvironmentVariable("TEST_HOST") + ";port=" + Environment.GetEnvironmentVariable(PortVariable)
        + ";username=" + Environment.GetEnvironmentVariable("TEST_USER") + ";password=" + Environment.GetEnvironmentVariable("TEST_PASSWORD") + ";path=" + Path;

    private static async Task SavesReadsAndDeletes(DataProvider Provider)
    {
        // A fresh two-level folder on each run forces the save to create missing folders and keeps
        // runs from seeing each other's files.
        string Inner = "in" + Guid.NewGuid().ToString("N") + "/deep";

        Assert.True(await Provider.SaveAsync("a.bin", new byte[] { 1, 2, 3 }, Inner));
        Assert.True(await Provider.SaveAsync("b.txt", new MemoryStream(Encoding.UTF8.GetBytes("bee")), Inner));

        Assert.Equal(new byte[] { 1, 2, 3 }, await Provider.GetBytesAsync("a.bin", Inner));
        Assert.Equal(new byte[] { 1, 2, 3 }, ((MemoryStream)await Provider.GetStreamAsync("a.bin", Inner)).ToArray());
        Assert.Equal("bee", Encoding.UTF8.GetString(await Provider.GetBytesAsync("b.txt", Inner)));
        Assert.Equal("bee", new StreamReader(await Provider.GetStreamAsync("b.txt", Inner)).ReadToEnd());
        // A missing file reads as an empty array or a zero-length stream, not as an error.
        Assert.Empty(await Provider.GetBytesAsync("missing.bin", Inner));
        Assert.Equal(0, (await Provider.GetStreamAsync("missing.bin", Inner)).Length);

        Assert.True(await Provider.SaveAsync("c.txt", new byte[] { 9 }, Inner));
        Assert.True(await Provider.DeleteAsync("a.bin", Inner));
        Assert.Empty(await Provider.GetBytesAsync("a.bin", Inner));
        // The multi-delete overload takes folder-qualified paths instead of a name and a separate
        // folder.
        Assert.True(await Provider.DeleteAsync(new[] { Inner + "/b.txt", Inner + "/c.txt" }));
        Assert.Empty(await Provider.GetBytesAsync("b.txt", Inner));
        Assert.Empty(await Provider.GetBytesAsync("c.txt", Inner));
    }

    [Fact]
    public async Task Local_SavesReadsAndDeletes()
    {
        await SavesReadsAndDeletes(new DataProvider("provider=local;path=" + Temp.NewDirectory()));
    }

    [Fact]
    public async Task Ftp_SavesReadsAndDeletes()
    {
        await SavesReadsAndDeletes(new DataProvider(Server("ftp", "TEST_FTP_PORT", "/")));
    }

    [Fact]
    public async Task Sftp_SavesReadsAndDeletes_OnlyOnTheServerWithTheGivenFingerprint()
    {
        string Sftp = Server("sftp", "TEST_SFTP_PORT", Environment.GetEnvironmentVariable("TEST_SFTP_PATH"));
        await SavesReadsAndDeletes(new DataProvider(Sftp + ";fingerprint=" + Environment.GetEnvironmentVariable("TEST_SFTP_FINGERPRINT")));

        // Without the fingerprint key the same server is refused with an SSH connection exception.
        await Assert.ThrowsAsync<SshConnectionException>(() => new DataProvider(Sftp).GetBytesAsync("a.bin"));
    }

    [Fact]
    public async Task Keys_AreCaseAndSpaceInsensitive_AndAMissingOrUnknownProviderThrows()
    {
        string Dir = Temp.NewDirectory();
        // Key names and the provider value match regardless of case, and the space before Path is
        // ignored.
        Assert.True(await new DataProvider("Provider=LOCAL; Path=" + Dir).SaveAsync("a.txt", new byte[] { 1 }));

        Assert.Throws<ArgumentException>(() => new DataProvider(" "));
        // A blank string already fails in the constructor above. Here a missing provider and,
        // next, an unknown one must throw ArgumentException by the time the first read is
        // attempted.
        await Assert.ThrowsAsync<ArgumentException>(() => new DataProvider("path=" + Dir).GetBytesAsync("a.txt"));
        await Assert.ThrowsAsync<ArgumentException>(() => new DataProvider("provider=s3;path=" + Dir).GetBytesAsync("a.txt"));
    }
}
