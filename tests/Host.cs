using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace AutoStore.Tests
{
    /// <summary>
    /// Runs the example host in a process of its own, on a config folder of the test's own, with
    /// the actions given, and returns what it printed.
    /// </summary>
    internal sealed class Host
    {
        /// <summary>
        /// The player walks away from every chest, lets the rearm delay pass and comes back to
        /// the origin.
        /// </summary>
        internal static readonly string[] Rested = { "move 30 0 0", "wait 5.5", "move 0 0 0" };

        internal Host()
        {
            ConfigFolder = Path.Combine(Path.GetTempPath(), "autostore-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigFolder);
        }

        internal string ConfigFolder { get; }

        /// <summary>
        /// Places chest NAME at (0, 0, z), opens it and designates one reference slot per item,
        /// each holding one of that item, then closes it.
        /// </summary>
        internal static IEnumerable<string> SetUp(string name, float z, int width, params string[] items)
        {
            yield return $"chest {name} 0 0 {z} {width} 2";
            yield return "open " + name;
            for (int x = 0; x < items.Length; x++)
            {
                yield return $"give {items[x]} 1";
                yield return $"put {name} {items[x]} 1 {x} 0";
                yield return "key LeftControl+Q";
            }
            yield return "close";
        }

        internal static int Count(string output, string text)
        {
            return output.Split(text).Length - 1;
        }

        internal string Run(params IEnumerable<string>[] actions)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AutoStore.Example.dll"));
            start.ArgumentList.Add(ConfigFolder);
            using Process process = Process.Start(start);
            process.StandardInput.Write(string.Join("\n", actions.SelectMany(part => part)) + "\n");
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        internal string Run(params string[] actions)
        {
            return Run((IEnumerable<string>)actions);
        }

        internal string File(string name)
        {
            return System.IO.File.ReadAllText(Path.Combine(ConfigFolder, name));
        }
    }
}
