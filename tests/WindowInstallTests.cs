using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace VelveRel.Tests
{
    /// <summary>Drives the real installer window on the display with xdotool.</summary>
    public class WindowInstallTests
    {
        static string Xdo(string args)
        {
            return Packed.Output("bash", "-c '" + args + "'");
        }

        /// <summary>The id of the visible window with this title, waiting up to the given seconds.</summary>
        static string WaitWindow(string title, int seconds)
        {
            for (int i = 0; i < seconds * 4; i++)
            {
                string list = Xdo("for w in $(xdotool search --onlyvisible --name . 2>/dev/null); do echo \"$w $(xdotool getwindowname $w)\"; done");
                string row = list.Split('\n').FirstOrDefault(l => l.EndsWith(" " + title));
                if (row != null) return row.Split(' ')[0];
                Thread.Sleep(250);
            }
            Assert.Fail("no window " + title + " after " + seconds + " s");
            return null;
        }

        static void TypePathAndGo(string main, string path)
        {
            Xdo("xdotool mousemove --window " + main + " 200 60 click 1 key End" + string.Concat(Enumerable.Repeat(" BackSpace", 40)) +
                " type \"" + path + "\"");
            Xdo("xdotool mousemove --window " + main + " 30 100 click 1");
        }

        [Fact]
        public void WindowInstall_ChecksThePathThenInstalls()
        {
            Packed.ClearMachine();
            string dir = "/:/P" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Process p = Packed.Start("mono", "\"" + Packed.Sample + "\"");
            try
            {
                string main = WaitWindow("利尔灵枢 · 安装", 60);

                TypePathAndGo(main, "C:");
                Xdo("xdotool windowfocus " + WaitWindow("路径不对", 20) + " key Return");

                TypePathAndGo(main, dir);
                string done = WaitWindow("安装完成", 120);
                Assert.True(File.Exists(Path.Combine(dir, MainForm.LAUNCHER)));
                Assert.True(File.Exists(Path.Combine(dir, MainForm.UNINST_EXE)));
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(MainForm.REG_KEY))
                    Assert.Equal(dir, k.GetValue("InstallLocation"));
                Xdo("xdotool windowfocus " + done + " key Return");
                Assert.Equal(0, Packed.Wait(p, 30));
            }
            finally
            {
                if (!p.HasExited) p.Kill();
                Packed.ClearMachine();
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }
    }
}
