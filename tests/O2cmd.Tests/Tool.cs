/*
 * Starts a built console program as a dotnet child process and returns everything it wrote to
 * standard output; standard error is not captured.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace O2cmd.Tests
{
    /// <summary>
    /// Starts a built console tool (002_O2cmd or 001_O2cmd) with arguments, against the kit
    /// stand-in beside it, and returns what it printed.
    /// </summary>
    static class Tool
    {
        public static string Run(string project, params string[] args)
        {
            DirectoryInfo bin = new DirectoryInfo(AppContext.BaseDirectory);
            // Expects to run from bin/<configuration>/<framework>/, so the parent folder's name,
            // for example Debug, selects the same configuration of the program.
            string configuration = bin.Parent.Name;
            DirectoryInfo root = bin;
            // Walks up to the folder holding Origa.sln. If no such folder exists, root becomes
            // null and the loop throws.
            while (!File.Exists(Path.Combine(root.FullName, "Origa.sln")))
            {
                root = root.Parent;
            }
            ProcessStartInfo start = new ProcessStartInfo("dotnet");
            start.ArgumentList.Add(Path.Combine(root.FullName, project, "bin", configuration, "net10.0", "O2cmd.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            start.RedirectStandardOutput = true;
            start.UseShellExecute = false;
            using (Process tool = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps the child process from blocking on a
                // full output pipe.
                string output = tool.StandardOutput.ReadToEnd();
                tool.WaitForExit();
                return output;
            }
        }
    }
}
