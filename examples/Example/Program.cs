/*
 * Builds a temporary root with Bin and UserData folders and moves the log file into that root. It
 * then calls AceFile.Instance.Init with the user-data and run folders, ahead of every file call.
 * After that it writes, finds and reads back one user file. It also formats a positive and a
 * negative number with a two-section pattern, parses one date, and prints each result; the date
 * prints only when parsing succeeds.
 */
using System;
using System.IO;
using Lanralin;

// Uses the library as a caller would: user files through AceFile, a number through
// LanralinFormat and a date through DateTimeParser.
class Program
{
    static void Main()
    {
        string root = Path.Combine(Path.GetTempPath(), "LanralinExample");
        string runDir = Path.Combine(root, "Bin");
        string userData = Path.Combine(root, "UserData");
        Directory.CreateDirectory(runDir);
        Directory.CreateDirectory(userData);
        Logger.LogFileName = Path.Combine(root, "example.log");

        AceFile.Instance.Init(userData, runDir);
        bool written = AceFile.Instance.TryWriteUserFile("bob", "Reports", "hello.txt", "Hello from the example");
        string path = AceFile.Instance.FindFile("bob", "hello.txt", "Reports");
        using (StreamReader reader = AceFile.Instance.OpenFile("bob", "Reports", "hello.txt"))
        {
            Console.WriteLine("written: {0}", written);
            Console.WriteLine("found:   {0}", path);
            Console.WriteLine("content: {0}", reader.ReadToEnd());
        }

        var format = new LanralinFormat("#,##0.00;(#,##0.00)");
        Console.WriteLine("format:  {0} and {1}", format.ApplyTo(25, 1234567.891), format.ApplyTo(25, -42.5));

        DateTime date;
        if (DateTimeParser.TryParseExact("05/03/45 14:30:00", out date))
            Console.WriteLine("date:    {0:yyyy-MM-dd HH:mm:ss}", date);
    }
}
