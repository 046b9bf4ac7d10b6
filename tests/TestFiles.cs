using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The parts share static state (the database path, the registry), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // A fresh folder for each test, and database files made from a schema with the sqlite3 command.
    static class TestFiles
    {
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "backend-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string NewDatabase(string Schema, string FileName)
        {
            string path = Path.Combine(NewFolder(), FileName);
            Sqlite(path, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Schema)));
            return path;
        }

        public static void Sqlite(string DatabasePath, string Sql)
        {
            // A program that reads the file meanwhile is waited for, up to 10 seconds.
            ProcessStartInfo start = new ProcessStartInfo("sqlite3", "-cmd \".timeout 10000\" \"" + DatabasePath + "\"");
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardError = true;
            using (Process p = Process.Start(start))
            {
                p.StandardInput.Write(Sql);
                p.StandardInput.Close();
                string errors = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(errors);
            }
        }
    }
}
