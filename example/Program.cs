/*
 * Runs a small demonstration in a temporary folder. A record is added to a file store and found
 * again with a string filter. Bytes are then saved and read back through a local data provider in
 * a named subfolder.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using com.galnotia.sw.core;
using com.galnotia.sw.core.io;

public class Customer : BaseClass
{
    public string Name { get; set; }
}

public static class Program
{
    public static async Task Main()
    {
        string Folder = Path.Combine(Path.GetTempPath(), "galnotia-example");
        // Deleting the whole folder first means records from earlier runs are no longer on disk
        // when the search runs.
        if (System.IO.Directory.Exists(Folder)) System.IO.Directory.Delete(Folder, true);

        var Store = new FileStore("path=" + Path.Combine(Folder, "store") + ";memorykey=example");
        await Store.AddAsync(new Customer { Id = Guid.NewGuid(), Name = "Ann" });
        foreach (Customer Found in await Store.GetAsync<Customer>("Name == \"Ann\""))
            Console.WriteLine("Store found: " + Found.Name + " " + Found.Id);

        var Files = new DataProvider("provider=local;path=" + Path.Combine(Folder, "files"));
        await Files.SaveAsync("hello.txt", Encoding.UTF8.GetBytes("Hello from the data provider"), "greetings");
        Console.WriteLine("File read back: " + Encoding.UTF8.GetString(await Files.GetBytesAsync("hello.txt", "greetings")));
    }
}
