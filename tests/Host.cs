using System;
using System.Diagnostics;
using System.IO;

namespace AutoStore.Tests
{
    /// <summary>
    /// Runs the example host in a process of its own, on a config folder of the test's own, with
    /// the actions given, and returns what it printed.
    /// </summary>
    internal sealed class Host
    {
        internal Host()
        {
            ConfigFolder = Path.Combine(Path.GetTempPath(), "autostore-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigFolder);
        }

        internal string ConfigFolder { get; }

        internal string Run(params string[] actions)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AutoStore.Example.dll"));
            start.ArgumentList.Add(ConfigFolder);
            using Process process = Process.Start(start);
            process.StandardInput.Write(string.Join("\n", actions) + "\n");
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        internal string File(string name)
        {
            return System.IO.File.ReadAllText(Path.Combine(ConfigFolder, name));
        }
    }
}
