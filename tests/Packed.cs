using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using VelveRel;
using Xunit;

// The tests share the registry entry, PritarioData and the display: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelveRel.Tests
{
    /// <summary>Packs installers with the repo's pack.py and starts them the way a user does.</summary>
    internal static class Packed
    {
        internal static readonly string Root = FindRoot();
        internal static readonly string DataDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PritarioData");
        internal static readonly string TaskDir = Path.Combine(Root, "out", "test", "tasks");
        static readonly Lazy<string> sample = new Lazy<string>(() =>
            Pack(Path.Combine(Root, "stubs", "payload"), Path.Combine(Root, "out", "test", "Setup.exe")));

        /// <summary>The installer with the sample payload.</summary>
        internal static string Sample { get { return sample.Value; } }

        static string FindRoot()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "pack.py"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }

        internal static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "velverel-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        internal static string Pack(string payloadDir, string exe)
        {
            Assert.Equal(0, Wait(Start("python3", "pack.py \"" + payloadDir + "\" \"" + exe + "\""), 300));
            return exe;
        }

        /// <summary>Starts a program with the stand-ins first on PATH and MONO_IOMAP=all.</summary>
        internal static Process Start(string exe, string args)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = Root };
            psi.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["SCHTASKS_DIR"] = TaskDir;
            return Process.Start(psi);
        }

        /// <summary>Exit code, or the process is killed and the test fails when it runs out of time.</summary>
        internal static int Wait(Process p, int seconds)
        {
            if (!p.WaitForExit(seconds * 1000))
            {
                try { p.Kill(); } catch { }
                Assert.Fail("still running after " + seconds + " s: " + p.StartInfo.FileName + " " + p.StartInfo.Arguments);
            }
            return p.ExitCode;
        }

        internal static int Silent(string exe, string dir)
        {
            return Wait(Start("mono", "\"" + exe + "\" /s \"/dir=" + dir + "\""), 120);
        }

        /// <summary>What a program prints on standard output, once it has ended.</summary>
        internal static string Output(string exe, string args)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(psi))
            {
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return o;
            }
        }

        /// <summary>Runs a test with a fresh temp folder and its install path (tmp/Pritario) on a machine cleared before and after.</summary>
        internal static void OnCleanMachine(Action<string, string> test)
        {
            ClearMachine();
            string tmp = TempDir();
            try { test(tmp, Path.Combine(tmp, "Pritario")); }
            finally { ClearMachine(); Directory.Delete(tmp, true); }
        }

        /// <summary>Removes what an install leaves outside its folder.</summary>
        internal static void ClearMachine()
        {
            Registry.LocalMachine.DeleteSubKeyTree(MainForm.REG_KEY, false);
            if (Directory.Exists(DataDir)) Directory.Delete(DataDir, true);
        }
    }
}
