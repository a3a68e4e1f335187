// Stand-in for the packaged application: the real one is whatever a user publishes. It shows
// what the launcher handed on, so a run can be checked from its output and exit code.
using System;
using System.IO;

static class Program {
    static int Main(string[] args) {
        foreach (string arg in args) Console.WriteLine(arg);
        Console.WriteLine(Environment.GetEnvironmentVariable("PROJECTDESIGNER_BUNDLE_LAUNCHER"));
        Console.WriteLine(Environment.GetEnvironmentVariable("PROJECTDESIGNER_BUNDLE_LANGUAGE"));
        Console.WriteLine(Environment.CurrentDirectory);
        Console.WriteLine(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.ini")));
        return args.Length;
    }
}
