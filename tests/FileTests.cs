/*
 * Tests the static file helpers: text writing and reading with append, line break and encoding
 * options, copy, move, delete and rotate. It also covers config files kept in the app folder,
 * entity files, the XML variants of the same calls, and directory creation and deletion. Failures
 * show up as false results, empty or null reads and entries in the shared error log rather than
 * exceptions.
 */
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using com.galnotia.sw.core.io;
using Xunit;
using AppEnvironment = com.galnotia.sw.core.system.Environment;

/// <summary>
/// Config type for the File and Xml config tests. Both store it under the same lowercased full type
/// name with the .acfg extension, so each test deletes that file when done.
/// </summary>
public class Settings
{
    public string Theme { get; set; }
}

public class FileTests
{
    [Fact]
    public async Task Text_IsAppendedOrReplacedAndReadBack_SyncAndAsync()
    {
        string Dir = Temp.NewDirectory();

        Assert.True(File.Write("notes.txt", "a", Dir));
        // The fourth argument appends instead of replacing, and the fifth adds a line break after
        // the text. So a then b gives ab followed by the platform newline.
        Assert.True(File.Write("notes.txt", "b", Dir, true, true));
        Assert.Equal("ab" + System.Environment.NewLine, File.Read("notes.txt", Dir));

        // With append false the earlier text is replaced, and the sync and async readers then see
        // the same result.
        Assert.True(await File.WriteAsync("notes.txt", "c", Dir, false));
        Assert.Equal("c", await File.ReadAsync("notes.txt", Dir));
        Assert.Equal("c", File.Read("notes.txt", Dir));
    }

    [Fact]
    public void Text_GoesToTheAppFolderWithoutAPath_InTheGivenEncoding()
    {
        string Name = "galnotia-app-folder.txt";
        // An empty path resolves to the app folder through AppPath. The raw bytes are checked, so
        // the chosen encoding is shown to reach the file, not only to survive the round trip.
        Assert.True(File.Write(Name, "ü", "", false, false, Encoding.Unicode));

        Assert.Equal(new byte[] { 0xFF, 0xFE, 0xFC, 0x00 }, System.IO.File.ReadAllBytes(AppEnvironment.AppPath(Name)));
        Assert.Equal("ü", File.Read(Name, "", Encoding.Unicode));
        System.IO.File.Delete(AppEnvironment.AppPath(Name));
    }

    [Fact]
    public async Task Text_EmptyContentGivesFalseAndALogEntry_AndAMissingFileReadsEmpty()
    {
        string Dir = Temp.NewDirectory();
        // The log text from before the calls is kept so that only the entries they add are
        // searched.
        string Before = Temp.ErrorLog();

        // Empty or null content returns false without creating the file, and each refusal is
        // logged under a METHOD heading naming the call.
        Assert.False(File.Write("empty.txt", "", Dir));
        Assert.False(await File.WriteAsync("empty.txt", null, Dir));
        Assert.False(System.IO.File.Exists(System.IO.Path.Combine(Dir, "empty.txt")));
        string Added = Temp.ErrorLog().Substring(Before.Length);
        Assert.Contains("METHOD         : Write(", Added);
        Assert.Contains("METHOD         : WriteAsync(", Added);
        Assert.Contains("No file name or content was supplied", Added);

        Assert.Equal("", File.Read("empty.txt", Dir));
        Assert.Equal("", await File.ReadAsync("empty.txt", Dir));
    }

    [Fact]
    public async Task Files_AreCopiedMovedAndDeleted_AndAMissingSourceGivesFalse()
    {
        string Dir = Temp.NewDirectory();
        string Source = System.IO.Path.Combine(Dir, "s.txt"), Copy = Source + ".copy", Moved = Source + ".moved";
        System.IO.File.WriteAllText(Source, "data");

        Assert.True(File.Copy(Source, Copy));
        Assert.True(await File.MoveAsync(Copy, Moved));
        Assert.False(System.IO.File.Exists(Copy));
        Assert.Equal("data", System.IO.File.ReadAllText(Moved));
        Assert.True(await File.DeleteAsync(Moved));
        Assert.False(System.IO.File.Exists(Moved));

        // With the source gone, copy, move and delete return false instead of throwing.
        Assert.False(await File.CopyAsync(Moved, Copy));
        Assert.False(File.Move(Moved, Copy));
        Assert.False(File.Delete(Moved));
    }

    [Fact]
    public async Task Rotate_ShiftsTheCopiesAndDropsTheOldest()
    {
        string Log = System.IO.Path.Combine(Temp.NewDirectory(), "app.log");
        System.IO.File.WriteAllText(Log, "live");
        System.IO.File.WriteAllText(Log + ".1", "one");
        System.IO.File.WriteAllText(Log + ".2", "two");

        // Rotating with two copies shifts each file one number up: the live file becomes .1, .1
        // becomes .2, and the old .2 is dropped rather than becoming .3.
        Assert.True(await File.RotateAsync(Log, 2));

        Assert.False(System.IO.File.Exists(Log));
        Assert.Equal("live", System.IO.File.ReadAllText(Log + ".1"));
        Assert.Equal("one", System.IO.File.ReadAllText(Log + ".2"));
        Assert.False(System.IO.File.Exists(Log + ".3"));
    }

    [Fact]
    public void Rotate_NeedsAnExistingFileAndOneCopy()
    {
        string Log = System.IO.Path.Combine(Temp.NewDirectory(), "app.log");
        // Rotation needs the live file to exist and at least one copy. With zero copies the live
        // file is left untouched.
        Assert.False(File.Rotate(Log, 1));
        System.IO.File.WriteAllText(Log, "live");
        Assert.False(File.Rotate(Log, 0));
        Assert.True(System.IO.File.Exists(Log));
    }

    [Fact]
    public async Task Config_IsSavedInTheAppFolderAndReadBack()
    {
        string Saved = AppEnvironment.AppPath(typeof(Settings).FullName.ToLower() + ".acfg");

        Assert.True(File.ConfigWrite(new Settings { Theme = "dark" }));
        Assert.True(System.IO.File.Exists(Saved));
        Assert.Equal("dark", File.ConfigRead<Settings>().Theme);

        Assert.True(await File.ConfigWriteAsync(new Settings { Theme = "light" }));
        Assert.Equal("light", (await File.ConfigReadAsync<Settings>()).Theme);
        System.IO.File.Delete(Saved);
    }

    [Fact]
    public async Task Entity_IsSavedAsAjsonAndReadBack()
    {
        string Dir = Temp.NewDirectory();

        Assert.True(Entity.Write(new Person { Name = "Ann" }, "ann", Dir));
        Assert.True(System.IO.File.Exists(System.IO.Path.Combine(Dir, "ann.ajson")));
        Assert.Equal("Ann", Entity.Read<Person>("ann", Dir).Name);

        // An empty entity name falls back to the lowercased type name for the file.
        Assert.True(await Entity.WriteAsync(new Person { Name = "Bob" }, "", Dir));
        Assert.True(System.IO.File.Exists(System.IO.Path.Combine(Dir, "person.ajson")));
        Assert.Equal("Bob", (await Entity.ReadAsync<Person>("", Dir)).Name);
        // Reading an entity that was never written gives null.
        Assert.Null(await Entity.ReadAsync<Person>("nobody", Dir));
    }

    [Fact]
    public async Task Xml_WritesUnicodeByDefaultAndReadsBack_SyncAndAsync()
    {
        string Dir = Temp.NewDirectory();

        Assert.True(Xml.Write("doc.xml", "<a/>", Dir, false));
        // Only the first four bytes are compared, which is enough to pin the default Unicode
        // encoding used when no encoding is passed.
        Assert.Equal(new byte[] { 0xFF, 0xFE, (byte)'<', 0 }, System.IO.File.ReadAllBytes(System.IO.Path.Combine(Dir, "doc.xml")).Take(4));
        Assert.Equal("<a/>", Xml.Read("doc.xml", Dir));

        Assert.True(await Xml.WriteAsync("doc.xml", "<b/>", Dir, false));
        Assert.Equal("<b/>", await Xml.ReadAsync("doc.xml", Dir));
        Assert.False(await Xml.WriteAsync("doc.xml", "", Dir));
    }

    [Fact]
    public async Task Xml_ConfigAndFileManagement()
    {
        Assert.True(await Xml.ConfigWriteAsync(new Settings { Theme = "xml" }));
        Assert.Equal("xml", Xml.ConfigRead<Settings>().Theme);
        Assert.True(Xml.ConfigWrite(new Settings { Theme = "xml2" }));
        Assert.Equal("xml2", (await Xml.ConfigReadAsync<Settings>()).Theme);
        // The Xml config helpers write the same .acfg file as the File config helpers, so this
        // removes it.
        System.IO.File.Delete(AppEnvironment.AppPath(typeof(Settings).FullName.ToLower() + ".acfg"));

        string Source = System.IO.Path.Combine(Temp.NewDirectory(), "x.xml");
        System.IO.File.WriteAllText(Source, "x");
        Assert.True(await Xml.CopyAsync(Source, Source + ".copy"));
        Assert.True(Xml.Move(Source + ".copy", Source + ".moved"));
        // Rotating with one copy moves the source to .1. The moved copy is a separate file and is
        // deleted next.
        Assert.True(await Xml.RotateAsync(Source, 1));
        Assert.True(System.IO.File.Exists(Source + ".1"));
        Assert.True(Xml.Delete(Source + ".moved"));
        Assert.False(await Xml.DeleteAsync(Source + ".moved"));
    }

    [Fact]
    public async Task Directory_IsCreatedAndDeleted_AndAnEmptyNameGivesFalseAndALogEntry()
    {
        string Under = Temp.NewDirectory();

        Assert.True(await Directory.CreateAsync("made", Under));
        Assert.True(System.IO.Directory.Exists(System.IO.Path.Combine(Under, "made", "")));
        System.IO.File.WriteAllText(System.IO.Path.Combine(Under, "made", "f.txt"), "x");
        // Delete removes a directory that still holds a file.
        Assert.True(await Directory.DeleteAsync("made", Under));
        Assert.False(System.IO.Directory.Exists(System.IO.Path.Combine(Under, "made")));

        string Before = Temp.ErrorLog();
        // Empty or null names give false and a log message instead of throwing.
        Assert.False(Directory.Create(""));
        Assert.False(Directory.Delete(null));
        Assert.Contains("No DirectoryName received", Temp.ErrorLog().Substring(Before.Length));
    }
}
