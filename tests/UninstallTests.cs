using System.IO;
using Microsoft.Win32;
using Xunit;

namespace VelveRel.Tests
{
    public class UninstallTests
    {
        [Fact]
        public void Uninstall_RemovesTheFolderTheIdentityAndTheEntry()
        {
            Packed.OnCleanMachine((tmp, dir) =>
            {
                Assert.Equal(0, Packed.Silent(Packed.Sample, dir));

                Uninstaller.Run(Uninstaller.ResolveDir(dir), true, s => { });

                Assert.False(Directory.Exists(dir));
                Assert.False(Directory.Exists(Packed.DataDir));
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(MainForm.REG_KEY)) Assert.Null(k);
            });
        }

        [Fact]
        public void Uninstall_KeepsTheIdentityWhenAskedAndTakesOnlyARealInstall()
        {
            Packed.OnCleanMachine((tmp, dir) =>
            {
                Assert.Equal(0, Packed.Silent(Packed.Sample, dir));

                // An explicit path that is no install gives null, with no fall-back to detection.
                Assert.Null(Uninstaller.ResolveDir(tmp));
                Assert.Equal(dir, Uninstaller.ResolveDir(dir + "/"));

                Uninstaller.Run(dir, false, s => { });
                Assert.False(Directory.Exists(dir));
                Assert.True(Directory.Exists(Packed.DataDir));
            });
        }
    }
}
