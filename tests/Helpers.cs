using System;
using com.galnotia.sw.core;
using Xunit;

// The File, Xml and Directory classes share one error log and named locks, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Person
{
    public string Name { get; set; }
    public int Age { get; set; }
}

public class Customer : BaseClass
{
    public string Name { get; set; }
    public int Rank { get; set; }
}

public class Supplier : BaseClass
{
}

public static class Temp
{
    public static string NewDirectory()
    {
        string Dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "galnotia-" + Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(Dir);
        return Dir;
    }

    public static string ErrorLog()
    {
        string Log = com.galnotia.sw.core.system.Environment.AppPath("com.galnotia.sw.atomicerror.log");
        return System.IO.File.Exists(Log) ? System.IO.File.ReadAllText(Log) : "";
    }
}
