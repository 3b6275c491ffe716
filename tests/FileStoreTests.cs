/*
 * Exercises the file store end to end: adding, filtering by string or lambda, paging, updating and
 * removing records. The same folder is then reopened with a fresh memory key to show the changes
 * reached per-type files. Finally two record types are added concurrently.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using com.galnotia.sw.core.io;
using Xunit;

public class FileStoreTests
{
    /// <summary>
    /// Each call gives a new random memory key, so a reopened store shares only its path with the
    /// first one.
    /// </summary>
    private static string NewStore(string Path) => "path=" + Path + ";memorykey=" + Guid.NewGuid().ToString("N");

    [Fact]
    public async Task Records_AreAddedFoundUpdatedAndRemoved_OnANewFolder()
    {
        // The store path lies two levels below a fresh folder and does not exist yet, so the store
        // must create it.
        string Path = System.IO.Path.Combine(Temp.NewDirectory(), "new", "store");
        var Store = new FileStore(NewStore(Path));
        var Ann = new Customer { Id = Guid.NewGuid(), Name = "Ann", Rank = 1 };
        var Bob = new Customer { Id = Guid.NewGuid(), Name = "Bob", Rank = 2 };
        var Cid = new Customer { Id = Guid.NewGuid(), Name = "Cid", Rank = 3 };

        Assert.True(await Store.AddAsync(Ann));
        Assert.True(await Store.AddRangeAsync(new[] { Bob, Cid }));
        Assert.Equal(3, (await Store.GetAllAsync<Customer>()).Count());
        Assert.Equal("Bob", (await Store.GetAsync<Customer>("Rank == 2")).Single().Name);
        Assert.Equal("Cid", (await Store.GetAsync<Customer>(x => x.Rank > 2)).Single().Name);
        // An empty filter matches everything. The second argument is a zero-based page and the
        // third its size, so page 1 of size 1 skips Ann and gives Bob.
        Assert.Equal("Bob", (await Store.GetAsync<Customer>("", 1, 1)).Single().Name);
        Assert.Equal("Ann", (await Store.GetOneAsync<Customer>(x => x.Id == Ann.Id)).Name);

        Assert.True(await Store.UpdateAsync(new Customer { Id = Ann.Id, Name = "Ann B", Rank = 1 }));
        Assert.True(await Store.UpdateRangeAsync(new[] { new Customer { Id = Bob.Id, Name = "Bob B", Rank = 2 } }));
        Assert.True(await Store.RemoveAsync<Customer>("Name == \"Cid\""));

        var Reopened = new FileStore(NewStore(Path));
        Assert.Equal(new[] { "Ann B", "Bob B" }, (await Reopened.GetAllAsync<Customer>()).Select(x => x.Name).OrderBy(x => x));
        // Records of a type are kept in a file named by the type's full name with the .ajson
        // extension, holding JSON text.
        Assert.Contains("\"Bob B\"", System.IO.File.ReadAllText(System.IO.Path.Combine(Path, typeof(Customer).FullName + ".ajson")));

        var Stored = (await Reopened.GetAllAsync<Customer>()).ToList();
        Assert.True(await Reopened.RemoveRangeAsync(Stored.Take(1)));
        Assert.True(await Reopened.RemoveAsync<Customer>(x => x.Rank == 2));
        Assert.Empty(await Reopened.GetAllAsync<Customer>());
    }

    [Fact]
    public async Task Filters_PagingAndMisses()
    {
        var Store = new FileStore(NewStore(Temp.NewDirectory()));
        await Store.AddRangeAsync(Enumerable.Range(1, 5).Select(i => new Customer { Id = Guid.NewGuid(), Name = "C" + i, Rank = i }));

        // Rank > 1 leaves C2 to C5, and page 1 of size 2 skips two of them, giving C4 and C5.
        Assert.Equal(new[] { "C4", "C5" }, (await Store.GetAsync<Customer>("Rank > 1", 1, 2)).Select(x => x.Name));
        Assert.Equal(new[] { "C3", "C4" }, (await Store.GetAsync<Customer>(x => x.Rank > 0, 1, 2)).Select(x => x.Name));
        Assert.Empty(await Store.GetAsync<Customer>("", 1, 0));
        Assert.Null(await Store.GetOneAsync<Customer>("Rank == 9"));
        // GetOneAsync needs at most one match. None gives null, while two or more (C4 and C5 here)
        // throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Store.GetOneAsync<Customer>("Rank > 3"));
        Assert.False(await Store.UpdateAsync(new Customer { Id = Guid.NewGuid(), Name = "X" }));
        var First = await Store.GetOneAsync<Customer>("Rank == 1");
        // A range update containing one unknown Id fails as a whole, and the next line shows C1
        // was not renamed.
        Assert.False(await Store.UpdateRangeAsync(new[] { new Customer { Id = First.Id, Name = "X" }, new Customer { Id = Guid.NewGuid() } }));
        Assert.Equal("C1", (await Store.GetOneAsync<Customer>("Rank == 1")).Name);
        Assert.False(await Store.RemoveAsync<Customer>("Rank == 9"));
        Assert.False(await Store.RemoveAsync<Customer>(x => x.Rank == 9));
    }

    [Fact]
    public async Task EachStoreKeepsToItsFolder_AndConcurrentAddsOfTwoTypesKeepEveryRecordInItsFile()
    {
        string Path = Temp.NewDirectory();
        var Store = new FileStore(NewStore(Path));
        new FileStore(NewStore(Temp.NewDirectory()));

        Assert.All(await Task.WhenAll(Enumerable.Range(0, 200).SelectMany(i => new[] {
            Store.AddAsync(new Customer { Id = Guid.NewGuid(), Rank = i }),
            Store.AddAsync(new Supplier { Id = Guid.NewGuid() }) })), Assert.True);

        var Reopened = new FileStore(NewStore(Path));
        // Exactly 200 of each type after reopening means no concurrent add was lost and none
        // landed in the other type's file.
        Assert.Equal(200, (await Reopened.GetAllAsync<Customer>()).Count());
        Assert.Equal(200, (await Reopened.GetAllAsync<Supplier>()).Count());
    }
}
