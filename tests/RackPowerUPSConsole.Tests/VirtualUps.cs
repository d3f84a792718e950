/*
 * Builds a throwaway rig per test: a temporary folder, a socat pseudo-terminal pair linked into
 * it, optionally the simulated UPS on FarEnd, and the program under test run inside script. Every
 * started process is tracked so Dispose can kill it with its children before deleting the folder.
 * Tests run one at a time across the assembly, so rigs never compete for shared resources such as
 * the fixed HTTP port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RackPowerUPSConsole.Tests
{
    // A socat pty pair: Port is the program's end; the stand-in UPS, when asked for, answers on FarEnd.
    sealed class VirtualUps : IDisposable
    {
        public static readonly string Bin = AppContext.BaseDirectory;
        public readonly string Folder = Directory.CreateTempSubdirectory("ups").FullName;
        public string Port => Path.Combine(Folder, "tty0");
        public string FarEnd => Path.Combine(Folder, "tty1");
        public readonly Process StandIn;
        private readonly List<Process> _processes = new List<Process>();

        public VirtualUps(bool standIn, params string[] settings)
        {
            Start("socat", $"pty,raw,echo=0,link={Port}", $"pty,raw,echo=0,link={FarEnd}");
            // socat creates the links on its own, so this waits up to 5 s for FarEnd to appear.
            for (int i = 0; i < 100 && !File.Exists(FarEnd); i++)
                Thread.Sleep(50);
            if (standIn)
            {
                StandIn = Start("dotnet", new[] { Path.Combine(Bin, "UpsSimulator.dll"), FarEnd }.Concat(settings));
                // The simulator prints this line after opening its port, so waiting for it ensures
                // requests sent afterwards are heard.
                StandIn.StandardOutput.ReadLine(); // "UPS stand-in answering on ..."
            }
        }

        private Process Start(string file, params IEnumerable<string> args)
        {
            ProcessStartInfo info = new ProcessStartInfo(file) { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Folder };
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            Process process = Process.Start(info);
            _processes.Add(process);
            return process;
        }

        // Starts the program in Folder as a user would, typing input; the result gathers what it prints.
        public StringBuilder RunProgram(string input, params string[] args)
        {
            // under script, on a terminal of its own, as the status screen needs one
            string command = string.Join(" ", new[] { "dotnet", Path.Combine(Bin, "RackPowerUPSConsole.dll") }.Concat(args));
            // script gives the program a pseudo-terminal: -q suppresses its own messages, -f
            // flushes output as written, -c names the command, and /dev/null takes the typescript.
            Process program = Start("script", "-qfc", command, "/dev/null");
            StringBuilder output = new StringBuilder();
            Task.Run(() =>
            {
                char[] buffer = new char[4096];
                for (int n; (n = program.StandardOutput.Read(buffer, 0, buffer.Length)) > 0;)
                    lock (output)
                        output.Append(buffer, 0, n);
            });
            program.StandardInput.Write(input);
            program.StandardInput.Flush();
            return output;
        }

        /// <summary>
        /// Polls for up to 10 s; on a match it returns all output so far, otherwise Assert.Contains
        /// fails with the whole output in its message.
        /// </summary>
        public static string WaitFor(StringBuilder output, string text)
        {
            for (int i = 0; i < 200; i++)
            {
                lock (output)
                    if (output.ToString().Contains(text))
                        return output.ToString();
                Thread.Sleep(50);
            }
            lock (output)
                Assert.Contains(text, output.ToString());
            return null;
        }

        public void Dispose()
        {
            foreach (Process process in _processes)
            {
                if (!process.HasExited)
                    process.Kill(true);
                process.Dispose();
            }
            Directory.Delete(Folder, true);
        }
    }
}
