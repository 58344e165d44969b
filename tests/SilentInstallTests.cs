using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace VelveRel.Tests
{
    public class SilentInstallTests
    {
        [Fact]
        public void SilentInstall_PutsThePayloadInPlaceAndRegistersIt()
        {
            Packed.OnCleanMachine((tmp, dir) =>
            {
                // Like a new folder at a drive root, the target starts out writable by every user.
                Directory.CreateDirectory(dir);
                Assert.Equal(0, Packed.Wait(Packed.Start("chmod", "777 \"" + dir + "\""), 10));
                Assert.Equal(0, Packed.Silent(Packed.Sample, dir));

                // The SYSTEM task runs upgrader.ps1 from here: users may no longer replace it, workspace aside.
                Assert.Equal("755", Packed.Output("stat", "-c %a \"" + dir + "\"").Trim());
                Assert.Equal("777", Packed.Output("stat", "-c %a \"" + Path.Combine(dir, "workspace") + "\"").Trim());
                foreach (string f in new[] { "VERSION.txt", "upgrader.ps1", MainForm.LAUNCHER, MainForm.UNINST_EXE,
                                             Path.Combine("node", "node.exe"), Path.Combine("app", "node_modules", "sample", "index.js") })
                    Assert.True(File.Exists(Path.Combine(dir, f)), f);
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(MainForm.REG_KEY))
                {
                    Assert.NotNull(k);
                    Assert.Equal("0.1.0-sample", k.GetValue("DisplayVersion"));
                    Assert.Equal("\"" + Path.Combine(dir, MainForm.UNINST_EXE) + "\" /uninstall", k.GetValue("UninstallString"));
                }
                string log = File.ReadAllText(Directory.GetFiles(Packed.DataDir, "upgrade-*.log").Single());
                Assert.Contains("DONE: install finished", log);
                Assert.Contains("工作区授权（已认证用户 → 完全控制）：成功", log);
                Assert.Contains("已注册 PritarioUpgrader", log);
                XNamespace t = "http://schemas.microsoft.com/windows/2004/02/mit/task";
                string action = XDocument.Load(Path.Combine(Packed.TaskDir, "PritarioUpgrader.xml")).Descendants(t + "Command").Single().Value;
                Assert.Equal(Path.Combine(Packed.DataDir, "_upgrader-run.cmd"), action);
                Assert.True(File.Exists(action));
            });
        }

        [Fact]
        public void SilentInstall_FailsWithoutPayloadAndRollsBackAFailedUpgrade()
        {
            Packed.OnCleanMachine((tmp, dir) =>
            {
                // The plain build carries no payload: exit 1, nothing written.
                Assert.Equal(1, Packed.Silent(typeof(MainForm).Assembly.Location, dir));
                Assert.False(Directory.Exists(dir));

                // An upgrade whose payload has no node.exe fails and puts the old node and node_modules back.
                Assert.Equal(0, Packed.Silent(Packed.Sample, dir));
                string oldNode = Path.Combine(dir, "node", "old.txt");
                string oldModule = Path.Combine(dir, "app", "node_modules", "old.txt");
                File.WriteAllText(oldNode, "old");
                File.WriteAllText(oldModule, "old");
                string noNode = Path.Combine(tmp, "payload");
                foreach (string f in Directory.GetFiles(Path.Combine(Packed.Root, "stubs", "payload"), "*", SearchOption.AllDirectories))
                {
                    string rel = f.Substring(Path.Combine(Packed.Root, "stubs", "payload").Length + 1);
                    if (rel.StartsWith("node/")) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(noNode, rel)));
                    File.Copy(f, Path.Combine(noNode, rel));
                }
                Assert.Equal(1, Packed.Silent(Packed.Pack(noNode, Path.Combine(tmp, "Setup.exe")), dir));
                Assert.True(File.Exists(oldNode));
                Assert.True(File.Exists(oldModule));

                // A good upgrade replaces them and leaves no backups behind.
                Assert.Equal(0, Packed.Silent(Packed.Sample, dir));
                Assert.False(File.Exists(oldNode));
                Assert.Empty(Directory.GetDirectories(dir, "*.old-*", SearchOption.AllDirectories));
            });
        }
    }
}
