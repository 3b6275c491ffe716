/*
 * Checks that memory files hand back exactly what was written, by type or by name. It covers
 * overwrites of different lengths, a garbage collection between write and read, and a full
 * 4096-character page, and checks that unknown names read as null.
 */
using System;
using System.Threading.Tasks;
using com.galnotia.sw.core.io;
using Xunit;

public class MemoryFileTests
{
    [Fact]
    public async Task Typed_WhatIsWrittenForATypeIsReadBack()
    {
        Assert.True(await MemoryFile.WriteAsync(new Person { Name = "Ann", Age = 4 }));

        Person Read = await MemoryFile.ReadAsync<Person>();
        Assert.Equal("Ann", Read.Name);
        Assert.Equal(4, Read.Age);
    }

    [Fact]
    public async Task String_IsReadBackWhole_AlsoWhenItFillsAPageOrFollowsALongerOrShorterOne()
    {
        Assert.True(MemoryFile.Write("galnotia.text", "first line\nsecond line"));
        Assert.Equal("first line\nsecond line", await MemoryFile.ReadAsync("galnotia.text"));

        // A shorter text written over a longer one must come back without leftover characters.
        Assert.True(MemoryFile.Write("galnotia.text", "short"));
        Assert.Equal("short", MemoryFile.Read("galnotia.text"));

        string Long = new string('y', 5000);
        Assert.True(MemoryFile.Write("galnotia.text", Long));
        // Forcing a collection and pending finalizers between write and read shows the content is
        // still readable afterwards.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        Assert.Equal(Long, MemoryFile.Read("galnotia.text"));

        string Page = new string('x', 4096);
        Assert.True(MemoryFile.Write("galnotia.page", Page));
        Assert.Equal(Page, MemoryFile.Read("galnotia.page"));
    }

    [Fact]
    public void Read_OfANameNeverWrittenGivesNull_AndEmptyContentIsRefused()
    {
        Assert.Null(MemoryFile.Read("galnotia.never.written"));
        Assert.False(MemoryFile.Write("galnotia.empty", ""));
    }
}
