/*
 * Checks the system helpers: the per-type cache, and converters that fall back to zero, NUL or an
 * empty string on bad input. It also covers app paths under the current directory and discovery of
 * types by namespace.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using com.galnotia.sw.core.io;
using com.galnotia.sw.core.system;
using Xunit;
using AppConvert = com.galnotia.sw.core.system.Convert;
using AppEnvironment = com.galnotia.sw.core.system.Environment;

public class SystemTests
{
    private class NeverCached { }

    [Fact]
    public void Cache_HoldsOneObjectPerType()
    {
        var First = new Person { Name = "Ann" };
        var Second = new Person { Name = "Bob" };
        Cache.Keys.Add(First);
        Cache.Keys.Add(Second);

        // Adding a second object of the same type replaces the first, and a type never cached
        // gives null.
        Assert.Same(Second, Cache.Keys.Get<Person>());
        Assert.Null(Cache.Keys.Get<NeverCached>());
    }

    [Fact]
    public async Task Convert_ConvertsValues()
    {
        Assert.Equal(42, AppConvert.ToInt32("42"));
        Assert.Equal(5000000000L, await AppConvert.ToInt64Async("5000000000"));
        Assert.Equal(2.5, AppConvert.ToDouble(2.5m));
        Assert.Equal(1.25m, await AppConvert.ToDecimalAsync("1.25"));
        Assert.Equal((byte)200, AppConvert.ToByte(200));
        Assert.Equal('A', await AppConvert.ToCharAsync(65));
        Assert.Equal("7", await AppConvert.ToStringAsync(7));
    }

    [Fact]
    public void Convert_BadInputGivesZeroEmptyOrNul()
    {
        Assert.Equal(0, AppConvert.ToInt32("x"));
        Assert.Equal(0, AppConvert.ToInt64(new object()));
        Assert.Equal(0, AppConvert.ToDouble("x"));
        Assert.Equal(0, AppConvert.ToDecimal("x"));
        // Out-of-range or unconvertible values give a default instead of an exception, for example
        // 300 for a byte, or a two-character string for a char.
        Assert.Equal(0, AppConvert.ToByte(300));
        Assert.Equal('\0', AppConvert.ToChar("ab"));
        Assert.Equal("", AppConvert.ToString(null));
    }

    [Fact]
    public async Task AppPath_IsUnderTheCurrentDirectory()
    {
        string Current = System.Environment.CurrentDirectory;

        Assert.Equal(Current, AppEnvironment.AppPath());
        Assert.Equal(System.IO.Path.Combine(Current, "a", "b.txt"), await AppEnvironment.AppPathAsync("a", "b.txt"));
        // A null part makes the whole path empty rather than being skipped.
        Assert.Equal("", AppEnvironment.AppPath("a", null));
    }

    [Fact]
    public async Task TypeDiscovery_GivesThePublicClassesOfTheNamedAssemblies()
    {
        // The namespace is given in capitals yet still matches, so the match ignores case.
        IList<Type> Types = await Handler.GetTypesByNamespacesAsync(new[] { "COM.GALNOTIA.SW.CORE" });

        Assert.Contains(typeof(FileStore), Types);
        Assert.DoesNotContain(typeof(ContentType), Types);
        // Null or an empty list gives null, not an empty list.
        Assert.Null(Handler.GetTypesByNamespaces(null));
        Assert.Null(Handler.GetTypesByNamespaces(new List<string>()));
    }
}
