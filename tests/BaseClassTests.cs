/*
 * Checks the static JSON, compression, ping and connection string helpers. It covers what each
 * round trip gives back, and how blank, broken or unknown input becomes an empty string, null, an
 * untyped object or an exception instead of passing through.
 */
using System;
using System.Threading.Tasks;
using com.galnotia.sw.core;
using com.galnotia.sw.core.data;
using Newtonsoft.Json.Linq;
using Xunit;

public class BaseClassTests
{
    [Fact]
    public async Task Json_RoundTripsTypedUntypedByTypeAndByTypeName()
    {
        var Ann = new Person { Name = "Ann", Age = 3 };
        string Json = BaseClass.Serialize(Ann);

        // Output is indented by two spaces and uses the platform newline, so a property line
        // starts with Environment.NewLine.
        Assert.Contains(Environment.NewLine + "  \"Name\": \"Ann\"", Json);
        Assert.Equal("Ann", BaseClass.Deserialize<Person>(Json).Name);
        // Without a type the result is dynamic, so the member access needs the string cast before
        // comparing.
        Assert.Equal("Ann", (string)BaseClass.Deserialize(Json).Name);
        Assert.Equal(3, ((Person)BaseClass.Deserialize(Json, typeof(Person))).Age);
        Assert.Equal(3, ((Person)BaseClass.Deserialize(Json, typeof(Person).FullName)).Age);
        Assert.Equal(Json, await BaseClass.SerializeAsync<Person>(Ann));
        Assert.Equal("Ann", (await BaseClass.DeserializeAsync<Person>(Json)).Name);
        Assert.Equal(3, ((Person)await BaseClass.DeserializeAsync(Json, typeof(Person).FullName)).Age);
    }

    [Fact]
    public void Json_EmptyInputGivesEmptyOrDefault_AndAnUnknownTypeNameFallsBackToUntyped()
    {
        Assert.Equal("", BaseClass.Serialize<Person>(null));
        Assert.Equal("", BaseClass.Serialize((object)null));
        Assert.Null(BaseClass.Deserialize<Person>(""));
        Assert.Null(BaseClass.Deserialize(" "));
        Assert.Null(BaseClass.Deserialize("", typeof(Person)));
        // A blank type name gives null even for valid JSON, while an unknown name below still
        // parses into a JObject.
        Assert.Null(BaseClass.Deserialize("{}", " "));
        Assert.Null(BaseClass.Deserialize<Person>("{not json"));

        Assert.IsType<JObject>(BaseClass.Deserialize("{\"Name\":\"Ann\"}", "No.Such.Type"));
    }

    [Fact]
    public async Task Compression_RoundTripsAndLeadsWithTheSourceLength()
    {
        string Text = "héllo héllo héllo";
        byte[] Packed = BaseClass.Compress(Text);

        // The first four bytes hold the source length in UTF-8 bytes, not characters. Seventeen
        // characters with three two-byte é give 20.
        Assert.Equal(20, BitConverter.ToInt32(Packed, 0));
        Assert.Equal(Text, BaseClass.Decompress(Packed));
        Assert.Equal(Text, await BaseClass.DecompressAsync(await BaseClass.CompressAsync(Text)));
    }

    [Fact]
    public void Compression_BlankOrBrokenInputGivesNullOrEmpty()
    {
        Assert.Null(BaseClass.Compress(" "));
        Assert.Equal("", BaseClass.Decompress(null));
        // Two bytes are too short for the four-byte length prefix, and the result is an empty
        // string rather than an exception.
        Assert.Equal("", BaseClass.Decompress(new byte[] { 1, 0 }));
    }

    [Fact]
    public async Task Ping_ReturnsTheCurrentUtcTicks()
    {
        long Before = DateTime.UtcNow.Ticks;
        long Ticks = await BaseClass.PingAsync();

        Assert.InRange(Ticks, Before, DateTime.UtcNow.Ticks);
    }

    [Fact]
    public void ConnectionString_GivesTheValueOfAKey()
    {
        Assert.Equal("k1", ConnectionStringParser.GetValue("path=/tmp/x;memorykey=k1", "memorykey"));
        // The key must match whole but may differ in case, and the space after the separator is
        // ignored. So pathway is skipped and Path is found.
        Assert.Equal("/tmp/x", ConnectionStringParser.GetValue("pathway=no; Path=/tmp/x", "path"));
    }

    [Fact]
    public void ConnectionString_EmptyInputOrMissingKeyThrows()
    {
        Assert.Throws<ArgumentException>(() => ConnectionStringParser.GetValue("", "path"));
        Assert.Throws<ArgumentException>(() => ConnectionStringParser.GetValue("path=/tmp", " "));
        Assert.Throws<ArgumentException>(() => ConnectionStringParser.GetValue("path=/tmp", "memorykey"));
    }
}
