/*
 * Uninstalls the program in two forms, a confirmation dialog and a static routine that does the
 * removal, driven from Main when the first argument is an uninstall switch. RunUninstallWizard
 * resolves the install folder with ResolveDir and shows UninstallForm. It then calls
 * RunUninstallWorker only if the user confirmed, passing along the identity choice. The worker
 * re-checks the path before calling Uninstaller.Run. Run stops processes, removes shortcuts,
 * empties and deletes the folder, optionally deletes the identity folder and finally drops the
 * registry entry, building a summary string along the way.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VelveRel
{
    // 卸载确认窗：列出要删的内容，可选是否一并删除本机绑定身份。
    internal sealed class UninstallForm : Form
    {
        /// <summary>
        /// Read only when the uninstall button is clicked, so the final checkbox state is copied
        /// into DelIdentity at that moment.
        /// </summary>
        CheckBox _chk;
        public bool DelIdentity = true;
        /// <summary>
        /// Stays false if the dialog is closed by the cancel button, Escape or the title bar, so
        /// callers must test this rather than the dialog result.
        /// </summary>
        public bool Confirmed = false;
        public UninstallForm(string dir)
        {
            string fam = "Microsoft YaHei";
            Text = "卸载利尔灵枢";
            ClientSize = new Size(580, 316);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            try { this.Font = new Font(fam, 9.0f); } catch { }
            try { Icon ic = Icon.ExtractAssociatedIcon(Application.ExecutablePath); if (ic != null) Icon = ic; } catch { }

            Label t = new Label(); t.AutoSize = false; t.Text = "要卸载「利尔灵枢」吗？";
            t.SetBounds(16, 12, 548, 26); try { t.Font = new Font(fam, 11.0f, FontStyle.Bold); } catch { }
            this.Controls.Add(t);

            Label d = new Label(); d.AutoSize = false; d.SetBounds(16, 44, 548, 156);
            d.Text = "将从这台电脑上删除：\r\n" +
                     "\u3000· 程序目录\u3000" + dir + "\r\n" +
                     "\u3000\u3000 （连同员工工作区、上传的文件、聊天记录）\r\n" +
                     "\u3000· 桌面上的「利尔灵枢」图标（以及「应用和功能」里的「修改」入口）\r\n" +
                     "\u3000· 开机自启\r\n" +
                     "\u3000· 「应用和功能」里的登记项\r\n" +
                     "\r\n" +
                     "卸载以后想接着用，重新装一次就行。";
            this.Controls.Add(d);

            _chk = new CheckBox(); _chk.AutoSize = false; _chk.SetBounds(16, 204, 548, 44);
            _chk.Checked = true;
            _chk.Text = "同时删除本机绑定身份\r\n（不勾＝保留它，重装后不用重新绑定；勾了＝重装要重新拿一次绑定码）";
            this.Controls.Add(_chk);

            Button ok = new Button(); ok.Text = "卸载"; ok.SetBounds(316, 266, 120, 32);
            ok.Click += new EventHandler(OnOk); this.Controls.Add(ok);
            Button no = new Button(); no.Text = "取消"; no.SetBounds(444, 266, 120, 32);
            // The cancel button's DialogResult closes the modal dialog by itself without touching
            // Confirmed.
            no.DialogResult = DialogResult.Cancel; this.Controls.Add(no);
            // Both Enter and Escape map to cancel, so confirming needs an explicit click on the
            // uninstall button.
            this.AcceptButton = no; this.CancelButton = no;
        }
        /// <summary>
        /// Close ends ShowDialog; the caller reads DelIdentity and Confirmed afterwards.
        /// </summary>
        void OnOk(object sender, EventArgs e) { DelIdentity = _chk.Checked; Confirmed = true; Close(); }
    }

    internal static class Uninstaller
    {
        // 整套卸载逻辑。
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, int dwFlags);
        /// <summary>
        /// Passed as dwFlags so the file system registers the removal to happen at the next boot
        /// instead of moving anything now.
        /// </summary>
        const int MOVEFILE_DELAY_UNTIL_REBOOT = 4;

        // 卸载入口 → 装在哪儿（null＝没找到）。
        // 带了路径就只认这个路径；没带路径才自己找。
        internal static string ResolveDir(string hint)
        {
            // A whitespace-only hint counts as absent and falls through to automatic detection.
            if (hint != null && hint.Trim().Length > 0)
            {
                // Trailing slashes are stripped so later prefix tests can append exactly one
                // separator, e.g. " D:\App\ " becomes "D:\App"; a hint that fails the install
                // check gives null instead of falling back to detection.
                string h = hint.Trim().TrimEnd('\\', '/');
                return MainForm.LooksLikeInstall(h) ? h : null;
            }
            return MainForm.DetectExisting();
        }

        // 整套清掉。返回一段小结文字。
        internal static string Run(string dir, bool delIdentity, Action<string> log)
        {
            StringBuilder sb = new StringBuilder();

            log("停止正在跑的进程...");
            // Processes are stopped first so their open handles do not block the file deletions
            // that follow.
            int k = StopAll(dir);
            sb.Append("停进程 ").Append(k).Append(" 个；");
            // A fixed pause after killing, giving the terminated processes time to exit and
            // release their files.
            Thread.Sleep(1500);

            log("清快捷方式与开机自启...");
            sb.Append("清入口 ").Append(RemoveLinks()).Append(" 个；");

            // 自己就在装目录里：正面删不掉自己 → 先清光其它东西，再把自己和空目录排到「重启后删除」。
            log("清空程序目录...");
            string self = Application.ExecutablePath;
            bool selfInside = self.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            // A running executable cannot delete itself, so its own path is passed as the one
            // entry to skip.
            int left = ClearContents(dir, selfInside ? self : null);
            if (left == 0) sb.Append("程序目录已清空；"); else sb.Append("程序目录还剩 ").Append(left).Append(" 项被占用没删掉；");
            if (selfInside)
            {
                // The file is registered before its folder: boot-time deletions run in
                // registration order, and the folder can only go once it is empty.
                ScheduleDeleteOnReboot(self);
                ScheduleDeleteOnReboot(dir);
                sb.Append("空目录与卸载器已交给系统「重启后自动删除」；");
            }
            else
            {
                sb.Append(DeleteDir(dir) ? "程序目录已删除；" : "程序目录没删净；");
            }

            if (delIdentity)
            {
                log("删除本机绑定身份...");
                string ident = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PritarioData");
                sb.Append(DeleteDir(ident) ? "绑定身份已删除；" : "绑定身份没删净；");
            }
            else
            {
                sb.Append("已保留绑定身份；");
            }

            log("清「应用和功能」登记...");
            // The false argument makes a missing key a no-op; writing under LocalMachine still
            // needs elevation, and any failure is reported in the summary instead of thrown.
            try { Registry.LocalMachine.DeleteSubKeyTree(MainForm.REG_KEY, false); sb.Append("登记已清除。"); }
            catch (Exception e) { sb.Append("登记没清掉：" + e.Message); }
            return sb.ToString();
        }

        // 只停这盘里的进程：命令行带本盘路径的 wscript/cscript、路径在本盘下的 node。
        static int StopAll(string dir)
        {
            int n = 0;
            // Normalises to exactly one trailing separator before the substring and prefix tests
            // below.
            dir = dir.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;   // With the separator, a sibling folder sharing the prefix is not matched.
            try
            {
                // Script hosts are matched by command line because their executable lives in the
                // system folder, not under the install folder.
                var s = new ManagementObjectSearcher("SELECT ProcessId,CommandLine FROM Win32_Process WHERE Name='wscript.exe' OR Name='cscript.exe'");
                foreach (ManagementObject o in s.Get())
                {
                    try
                    {
                        object c = o["CommandLine"];
                        if (c == null) continue;
                        if (c.ToString().IndexOf(dir, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // Only successful kills are counted; a process that exits or refuses
                        // access throws and is skipped by the inner catch.
                        Process.GetProcessById(Convert.ToInt32(o["ProcessId"])).Kill(); n++;
                    }
                    catch { }
                }
            }
            catch { }
            try
            {
                foreach (Process p in Process.GetProcessesByName("node"))
                {
                    try
                    {
                        // Reading MainModule can throw for processes of other users or bitness;
                        // those are skipped rather than ending the scan.
                        string path = p.MainModule.FileName;
                        if (path != null && path.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                        { p.Kill(); n++; }
                    }
                    catch { }
                }
            }
            catch { }
            return n;
        }

        // 桌面 / 开始菜单 / 开机自启 里带我们名字的快捷方式与启动项。
        static int RemoveLinks()
        {
            int n = 0;
            string[] roots = { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                               Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) };
            string[] progs = { Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                               Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms) };
            string[] startups = { Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                                  Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup) };
            string[] names = { "利尔灵枢.lnk", "dalnolor.lnk", "修复利尔灵枢.lnk" };
            // The count returned is files plus Start menu folders actually removed; names not
            // present add nothing.
            n += KillFiles(roots, names);
            n += KillFiles(progs, names);
            n += KillFiles(startups, new string[] { "Pritario-Bridge.vbs", "利尔灵枢.lnk", "dalnolor.lnk" });
            // 「开始菜单」里的文件夹
            foreach (string pr in progs)
            {
                // GetFolderPath can return an empty string when a folder does not exist for this
                // account, so such entries are skipped.
                if (pr == null || pr.Length == 0) continue;
                foreach (string sub in new string[] { "利尔灵枢", "dalnolor" })
                {
                    try { string d = Path.Combine(pr, sub); if (Directory.Exists(d)) { Directory.Delete(d, true); n++; } }
                    catch { }
                }
            }
            return n;
        }

        static int KillFiles(string[] dirs, string[] names)
        {
            int n = 0;
            foreach (string d in dirs)
            {
                // Skips empty folder paths so Path.Combine never builds a bare relative file name.
                if (d == null || d.Length == 0) continue;
                foreach (string nm in names)
                {
                    try { string p = Path.Combine(d, nm); if (File.Exists(p)) { File.Delete(p); n++; } }
                    catch { }
                }
            }
            return n;
        }

        // 逐个删目录里的子目录和文件，最多试三轮，返回删不掉的项数；keepPath＝这一条跳过不删。
        static int ClearContents(string dir, string keepPath)
        {
            if (!Directory.Exists(dir)) return 0;
            // Up to three passes with 900 ms pauses between them, letting locked files free up;
            // only the failures of the last pass are returned.
            for (int pass = 1; pass <= 3; pass++)
            {
                int left = 0;
                try
                {
                    foreach (string sub in Directory.GetDirectories(dir))
                        { try { Directory.Delete(sub, true); } catch { left++; } }
                    foreach (string f in Directory.GetFiles(dir))
                    {
                        // The kept file is neither deleted nor counted as left over, so a fully
                        // cleared folder still returns 0 when it holds the running executable.
                        if (keepPath != null && string.Equals(f, keepPath, StringComparison.OrdinalIgnoreCase)) continue;
                        try { File.Delete(f); } catch { left++; }
                    }
                }
                catch { }
                if (left == 0) return 0;
                if (pass < 3) Thread.Sleep(900);
                if (pass == 3) return left;
            }
            return 0;
        }

        static void ScheduleDeleteOnReboot(string path)
        {
            // The delay-until-reboot flag with a null target means "delete at reboot". This needs
            // admin rights, and the return value is not checked.
            try { MoveFileEx(path, null, MOVEFILE_DELAY_UNTIL_REBOOT); } catch { }
        }

        static bool DeleteDir(string dir)
        {
            // Paths under four characters, such as a drive root "C:\", are reported as done
            // without touching the disk.
            if (dir == null || dir.Length < 4) return true;      // 路径都不敢认的就别动
            if (!Directory.Exists(dir)) return true;
            // Up to eight attempts 800 ms apart, about 6.4 seconds at most, before giving up;
            // success is judged by the folder no longer existing, not by Delete not throwing.
            for (int i = 0; i < 8; i++)
            {
                try { Directory.Delete(dir, true); } catch { }
                if (!Directory.Exists(dir)) return true;
                Thread.Sleep(800);
            }
            return !Directory.Exists(dir);
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Progress messages are discarded because the visible flow only shows the final summary.
        /// </summary>
        static void NoLog(string s) { }

        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The switch is trimmed and lower-cased, so "/S" and " /silent" match as well.
                string first = args != null && args.Length > 0 ? args[0].Trim().ToLower() : "";
                if (first == "/s" || first == "-s" || first == "/silent")
                {
                    MainForm f = new MainForm();
                    // The silent path reports its result only through the process exit code.
                    Environment.ExitCode = f.RunSilent(args);
                    return;
                }
                if (first == "/uninstall" || first == "-uninstall")
                {
                    // 第二个参数＝安装目录的路径（可选）。
                    string pathArg = args.Length > 1 ? args[1] : "";
                    RunUninstallWizard(pathArg);
                    return;
                }
                Application.Run(new MainForm());
            }
            catch (Exception e)
            {
                // Any exception escaping setup or the chosen mode ends in this single error box
                // instead of an unhandled crash.
                MessageBox.Show("启动失败：" + e.Message, "利尔灵枢", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // 卸载可见版：弹窗 → 跑完 → 弹一个「卸载完成」。
        static void RunUninstallWizard(string hint)
        {
            string dir = Uninstaller.ResolveDir(hint);
            if (dir == null)
            {
                MessageBox.Show("没找到这台电脑上装的「利尔灵枢」。\n\n" +
                                "如果你已经手动删过它的目录，可以到 Windows「应用和功能」里把「利尔灵枢」这条再删一次；\n" +
                                "或者直接把下面这个文件夹删掉（那是本机绑定身份）：\n\n" +
                                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PritarioData"),
                                "没找到", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            UninstallForm uf = new UninstallForm(dir);
            uf.ShowDialog();
            // Cancelling leaves everything untouched.
            if (!uf.Confirmed) return;
            RunUninstallWorker(dir, uf.DelIdentity);
        }

        // 先核对路径，再跑卸载并报告结果。
        static void RunUninstallWorker(string dir, bool delIdentity)
        {
            // The length test runs before dir[1], so the index is always in range; requiring a
            // drive-letter colon turns away network paths such as \\server\share and bare roots.
            if (!MainForm.LooksLikeInstall(dir) || dir.Length < 4 || dir[1] != ':')
            {
                // 路径对不上号
                MessageBox.Show("这个路径看着不是「利尔灵枢」的安装目录，为了安全我没动它：\n\n" + dir + "\n\n（拿不准就把这一屏截图发给客服）", "已取消", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string summary;
            // Exceptions inside the individual steps are mostly swallowed, so this catch mainly
            // sees failures outside them; partial work is not rolled back.
            try { summary = Uninstaller.Run(dir, delIdentity, NoLog); }
            catch (Exception e)
            {
                MessageBox.Show("卸载过程中出错了：" + e.Message, "没卸干净", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            MessageBox.Show("卸载完成。\n\n" + summary + "\n\n（桌面图标如果还在，按 F5 刷新一下即可）",
                            "卸载完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
