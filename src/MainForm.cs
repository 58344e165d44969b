/*
 * Installs the app on Windows from a zip payload appended to this executable, either through a
 * small form or silently for the auto-upgrader. In UI mode the constructor pre-fills the directory
 * from DetectExisting, OnGo validates it and runs DoWork on a background thread; RunSilent instead
 * sets _silent and calls DoWork on the calling thread. DoWork reads the payload length from the
 * last 8 bytes, stops old node and script-host processes under the target, extracts every entry,
 * checks node and the launcher, then registers the uninstaller, tightens folder permissions and
 * creates the upgrade task. Log, UiSetStat, UiSetBar and UiFail send output to the form through
 * BeginInvoke, or to a log file when _silent is set. In silent mode, node and app\node_modules are
 * renamed aside first; SilentAbort unwinds DoWork so RunSilent can roll them back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Management;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace VelveRel
{
    /// <summary>
    /// 利尔灵枢 Windows 安装器（自包含 payload）
    ///
    /// 安装动作：
    ///   1) 读本体末尾 8 字节得到 payload 长度 → 切片当 ZipArchive 读（不落临时文件）
    ///   2) 停掉目标目录里的旧进程，逐条目解压到目标目录，写入失败先重试、再记入跳过列表
    ///   3) 留一份随包卸载器，写 HKLM\Uninstall 卸载项，清掉老的「修复」快捷方式
    ///   4) 工作区授权 + 注册自动升级器计划任务
    ///   5) 起动「启动利尔灵枢.bat」（静默模式不起）
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Used when no existing install is found, both to pre-fill the text box and as the last
        /// fallback in RunSilent.
        /// </summary>
        private const string DEFAULT_DIR = @"C:\Pritario";
        /// <summary>
        /// Maximum length of the target path in characters, checked only in OnGo; a path from /dir=
        /// in silent mode is not checked. For example, C:\Pritario is 11 characters and passes.
        /// </summary>
        private const int MAX_BASE_ALLOW = 60;

        /// <summary>
        /// The controls are created in the constructor; DoWork reads _dir only once, when it
        /// starts.
        /// </summary>
        private TextBox _dir;
        private Button _browse, _go;
        private ProgressBar _bar;
        private TextBox _log;
        private Label _status;
        /// <summary>
        /// Set at the start of DoWork from _silentTarget or the text box; every later step of
        /// DoWork uses this one value.
        /// </summary>
        private string _target;
        private Label _found;
        /// <summary>
        /// Result of DetectExisting, refreshed by the constructor and by RunSilent; null means no
        /// install was found. It drives the pre-filled path, the orange notice and the
        /// different-directory warning.
        /// </summary>
        private string _existing;

        // 静默模式
        private bool _silent = false;
        /// <summary>
        /// Chosen in RunSilent in this order: /dir=, then the detected install, then DEFAULT_DIR.
        /// </summary>
        private string _silentTarget = null;
        /// <summary>
        /// Returned by RunSilent as the process exit code: 0 on success, 1 when UiFail runs, when
        /// the backup rename fails, or when any exception escapes DoWork.
        /// </summary>
        private int _silentCode = 0;
        /// <summary>
        /// Created by the first SLog call and then reused, so one silent run writes exactly one log
        /// file.
        /// </summary>
        private string _silentLogPath = null;
        /// <summary>
        /// Set only when DoWork renames the old folders in silent mode. While it is null,
        /// SilentRollback and the backup cleanup do nothing, because no .old- folder was made.
        /// </summary>
        private string _silentStamp = null;
        /// <summary>
        /// Thrown in silent mode to leave DoWork at once. DoWork's own catch sees it first and
        /// calls UiFail again, which logs a second [FAIL] line and throws a new SilentAbort that
        /// reaches RunSilent.
        /// </summary>
        private sealed class SilentAbort : Exception { public SilentAbort() { } }

        /// <summary>目录里是否已经是一份安装（启动 .bat / 旧命名 .bat / start-pritario.vbs 任一）</summary>
        internal static bool LooksLikeInstall(string dir)
        {
            // Any exception, such as an invalid path, counts as "not an install" rather than
            // stopping detection.
            try
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
                // The three marker files are checked in order; one is enough. Other folders found
                // by DetectExisting are ignored.
                if (File.Exists(Path.Combine(dir, LAUNCHER))) return true;
                if (File.Exists(Path.Combine(dir, "启动鲁达.bat"))) return true;   // 旧命名（给升级过来的）
                if (File.Exists(Path.Combine(dir, "start-pritario.vbs"))) return true;
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Name of the launcher batch file. It is used as an install marker, as the required file
        /// after extraction, as the ModifyPath target and as the program started at the end.
        /// </summary>
        internal const string LAUNCHER = "启动利尔灵枢.bat";
        /// <summary>
        /// File name of the uninstaller copy in the install directory; WriteUninstaller and
        /// WriteUninstallEntry must agree on it.
        /// </summary>
        internal const string UNINST_EXE = "卸载利尔灵枢.exe";
        // 卸载/安装器旧名会随升级进来，必须一起清掉（否则开始菜单里同时躺两个"修复"）
        internal const string REPAIR_LNK = "修复利尔灵枢.lnk";

        /// <summary>
        /// Registry key under HKLM. If the process cannot write there, the exception is caught in
        /// WriteUninstallEntry and reported as skipped.
        /// </summary>
        internal const string REG_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\LierLingshu";

        /// <summary>
        /// 盘里已经装着一份时，默认就装回**原来那个地方**。
        /// 装在原处 = 覆盖升级：端口/桥/桌面图标都还是那一套，用户的绑定、员工全在——这才对。
        /// 装到别的盘 = 这台电脑上有**两套**利尔灵枢，3080/3180/8383 被两套抢，打不开/连不上/版本乱跳。
        ///
        /// 找法：
        ///   ① 自启动 VBS   ② node.exe 的进程路径   ③ 盘根下的历史目录名(Pritario*)+内容验证
        /// </summary>
        internal static string DetectExisting()
        {
            // ① Startup 里的 Pritario-Bridge.vbs 写着安装根：<安装根>\start-pritario.vbs
            string[] bridgeScripts = new string[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "Pritario-Bridge.vbs"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Pritario-Bridge.vbs")
            };
            // Checks the all-users Startup folder before the per-user one; the first script whose
            // path passes LooksLikeInstall wins.
            foreach (string vbs in bridgeScripts)
            {
                try
                {
                    if (!File.Exists(vbs)) continue;
                    // Read with the system ANSI code page, so non-ASCII folder names in the script
                    // decode the same way the script host would read them.
                    string t = File.ReadAllText(vbs, Encoding.Default);
                    // Lazily captures a drive-letter path with no quotes or line breaks, up to the
                    // backslash before start-pritario.vbs. For example, a line containing
                    // "D:\Pritario\start-pritario.vbs" yields D:\Pritario.
                    Match m = Regex.Match(t, @"([A-Za-z]:\\[^""\r\n]*?)\\start-pritario\.vbs",
                        RegexOptions.IgnoreCase);
                    if (m.Success)
                    {
                        string d = m.Groups[1].Value;
                        // The captured folder must still hold an install, so a leftover startup
                        // script that points to a deleted folder falls through to the next method.
                        if (LooksLikeInstall(d)) return d;
                    }
                }
                catch { }
            }
            // ② 正在跑的 node.exe
            try
            {
                // WMI gives the executable path of each running node.exe. Entries whose path
                // cannot be read come back empty and are skipped.
                var s = new ManagementObjectSearcher("SELECT ExecutablePath FROM Win32_Process WHERE Name='node.exe'");
                foreach (ManagementObject mo in s.Get())
                {
                    try
                    {
                        string ep = mo["ExecutablePath"] as string;
                        if (string.IsNullOrEmpty(ep)) continue;
                        // Goes up two levels from the executable: C:\Pritario\node\node.exe gives
                        // C:\Pritario. An unrelated node.exe elsewhere normally fails
                        // LooksLikeInstall.
                        FileInfo fi = new FileInfo(ep);             // .../<base>/node/node.exe
                        if (fi.Directory == null || fi.Directory.Parent == null) continue;
                        string d = fi.Directory.Parent.FullName;
                        if (LooksLikeInstall(d)) return d;
                    }
                    catch { }
                }
            }
            catch { }
            // ③ 盘根下的已知目录名
            try
            {
                // Last resort: scans the root of every drive. Any drive that throws, for example
                // one that is locked, is skipped on its own.
                foreach (DriveInfo di in DriveInfo.GetDrives())
                {
                    try
                    {
                        if (!di.IsReady) continue;
                        // Only fixed and removable drives are scanned; network, optical and RAM
                        // drives are left out.
                        if (di.DriveType != DriveType.Fixed && di.DriveType != DriveType.Removable) continue;
                        // Only top-level folders whose names start with Pritario; the first one
                        // that passes LooksLikeInstall, in enumeration order, is returned.
                        foreach (string p in Directory.GetDirectories(di.RootDirectory.FullName, "Pritario*"))
                        {
                            if (LooksLikeInstall(p)) return p;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            // null tells callers there is no install: the form uses DEFAULT_DIR, and RunSilent
            // uses /dir= or DEFAULT_DIR.
            return null;
        }

        /// <summary>路径是否同一个（忽略末尾反斜杠、大小写）</summary>
        private static bool SamePath(string a, string b)
        {
            try
            {
                // Only trailing separators are removed, and case is ignored, so C:\Pritario\
                // equals c:\pritario but C:/Pritario does not. A null argument throws, and that is
                // caught as "not the same".
                return string.Equals(a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// DetectExisting runs here on the UI thread, so its WMI query and drive scan finish before
        /// the window first appears.
        /// </summary>
        public MainForm()
        {
            const string FONT = "Microsoft YaHei";
            Text = "利尔灵枢 · 安装";
            ClientSize = new Size(580, 400);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Setting the font is wrapped in try so a missing font leaves the default font instead
            // of stopping the form.
            try { Font = new Font(FONT, 9f); } catch { }
            // Uses the icon embedded in this executable for the window.
            try { var ic = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); if (ic != null) Icon = ic; } catch { }

            var hdr = new Label();
            hdr.Text = "利尔灵枢 —— 把你的数字员工装到这台电脑上";
            hdr.SetBounds(16, 14, 548, 24);
            try { hdr.Font = new Font(FONT, 11f, FontStyle.Bold); } catch { }
            Controls.Add(hdr);

            // Stored so that OnGo can later compare the chosen path against it.
            _existing = DetectExisting();
            _found = new Label();
            _found.AutoSize = false; _found.SetBounds(16, 36, 548, 16);
            try { _found.Font = new Font(FONT, 8.5f); } catch { }
            // Orange text; the label stays empty unless an install was detected.
            _found.ForeColor = Color.FromArgb(198, 109, 0);
            Controls.Add(_found);

            var dirLabel = new Label();
            dirLabel.Text = "安装到：";
            dirLabel.SetBounds(16, 54, 62, 22);
            Controls.Add(dirLabel);

            _dir = new TextBox();
            // When an install exists, its folder is the default, so pressing the button straight
            // away gives an in-place upgrade.
            _dir.Text = (_existing != null) ? _existing : DEFAULT_DIR;
            _dir.SetBounds(80, 52, 388, 22);
            Controls.Add(_dir);

            if (_existing != null)
            {
                // The full-width space keeps the detected path apart from the notice text.
                _found.Text = "检测到已安装：" + _existing + "　将覆盖升级（原有绑定与员工文件不受影响）";
            }

            _browse = new Button();
            _browse.Text = "浏览...";
            _browse.SetBounds(476, 51, 84, 24);
            _browse.Click += OnBrowse;
            Controls.Add(_browse);

            _go = new Button();
            _go.Text = "开始安装";
            _go.SetBounds(16, 88, 140, 30);
            _go.Click += OnGo;
            Controls.Add(_go);

            _status = new Label();
            _status.Text = "点「开始安装」后请勿关闭本窗口。";
            _status.SetBounds(170, 94, 390, 22);
            _status.ForeColor = Color.DimGray;
            Controls.Add(_status);

            _bar = new ProgressBar();
            _bar.SetBounds(16, 126, 544, 18);
            _bar.Minimum = 0;
            // The bar runs from 0 to 1000, so each step is a tenth of a percent; DoWork computes
            // values on the same scale.
            _bar.Maximum = 1000;
            Controls.Add(_bar);

            _log = new TextBox();
            // A read-only multi-line box that serves as the installer's visible log; users are
            // told to screenshot it on failure.
            _log.SetBounds(16, 154, 544, 230);
            _log.Multiline = true; _log.ReadOnly = true;
            _log.ScrollBars = ScrollBars.Vertical;
            _log.BackColor = Color.White;
            Controls.Add(_log);
        }

        private void Log(string s)
        {
            // In silent mode no form handle exists, so every message goes to the log file instead.
            if (_silent) { SLog(s); return; }
            // Calls from the worker thread are posted back to the UI thread. BeginInvoke does not
            // wait, and a failure such as a closed form is ignored.
            if (InvokeRequired) { try { BeginInvoke(new SetTextD(Log), s); } catch { } return; }
            try
            {
                // After appending, the caret is moved to the end and scrolled into view, so the
                // newest line stays visible.
                _log.AppendText(s + "\r\n");
                _log.SelectionStart = _log.TextLength;
                _log.ScrollToCaret();
            }
            catch { }
        }
        /// <summary>
        /// Touches the label directly, so it must run on the UI thread; the worker reaches it only
        /// through UiSetStat.
        /// </summary>
        private void SetStat(string s) { try { _status.Text = s; } catch { } }

        // ============ 卸载登记 ============

        /// <summary>
        /// 随包卸载器：把本体去掉末尾 payload 的那部分（前 payloadOffset 字节）拷到安装目录。
        /// 已有同长度的文件就跳过。
        /// </summary>
        /// <returns>结果说明；任何失败都只返回原因，不让安装失败</returns>
        private static string WriteUninstaller(string dir, long payloadOffset)
        {
            // The uninstaller is the first payloadOffset bytes of this executable, which is the
            // exe without its appended zip and 8-byte trailer.
            try
            {
                // A non-positive offset means the payload layout was not worked out, so there is
                // nothing to copy.
                if (payloadOffset <= 0) return "跳过（算不出本体长度）";
                string dst = Path.Combine(dir, UNINST_EXE);
                try
                {
                    FileInfo fio = new FileInfo(dst);
                    // A file with the same length is treated as already correct, and the copy is
                    // skipped. Contents are not compared.
                    if (fio.Exists && fio.Length == payloadOffset) return "已就位（跳过）";
                }
                catch { }

                // Copies in 1 MB blocks. For a 2.5 MB offset, reads ask for 1 MB, 1 MB and then
                // 0.5 MB.
                byte[] buf = new byte[1024 * 1024];
                long remain = payloadOffset;
                using (FileStream src = new FileStream(Application.ExecutablePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (FileStream o = new FileStream(dst, FileMode.Create, FileAccess.Write))
                {
                    while (remain > 0)
                    {
                        // Never asks for more than remains, so the copy stops exactly at the
                        // payload boundary.
                        int want = (int)Math.Min(buf.Length, remain);
                        int got = src.Read(buf, 0, want);
                        // If the file ends early, the loop stops with remain above zero, which is
                        // reported below.
                        if (got <= 0) break;
                        o.Write(buf, 0, got);
                        remain -= got;
                    }
                }
                // The partly written file is left in place; the caller only logs the returned
                // text.
                if (remain != 0) return "跳过（读自己没读全）";
                // Integer division, so a 700,500-byte stub is shown as 684 KB.
                return "已写入（" + (payloadOffset / 1024) + " KB）";
            }
            catch (Exception ex) { return "跳过：" + ex.Message; }
        }

        private static string ReadFirstLine(string p)
        {
            try
            {
                if (!File.Exists(p)) return "";
                // Reads UTF-8, or the encoding given by a BOM if one is present, and returns only
                // the first line.
                using (var r = new StreamReader(p, Encoding.UTF8, true))
                {
                    string l = r.ReadLine();
                    // Empty string, never null, for a missing file, an empty file or a read error,
                    // so callers can test Length directly.
                    return (l == null) ? "" : l.Trim();
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// 写「控制面板 → 程序和功能」里那一行。
        /// DisplayIcon 必须指向装好后真实存在的 .ico，否则那一列空白。
        /// </summary>
        private static string WriteUninstallEntry(string dir)
        {
            try
            {
                // The displayed version is the first line of the extracted VERSION.txt, so this
                // must run after extraction; "?" is shown when it is missing.
                string ver = ReadFirstLine(Path.Combine(dir, "VERSION.txt"));
                if (ver.Length == 0) ver = "?";
                string uninst = Path.Combine(dir, UNINST_EXE);
                string uninstStr;
                // Points uninstalling at the copy written by WriteUninstaller. If that copy is
                // missing, it points at the running installer instead, which is flagged in the
                // result text.
                if (File.Exists(uninst)) uninstStr = "\"" + uninst + "\" /uninstall";
                else uninstStr = "\"" + Application.ExecutablePath + "\" /uninstall";
                // CreateSubKey opens the key if it exists, so reinstalling overwrites the same
                // values rather than adding a second entry.
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(REG_KEY))
                {
                    if (k == null) return "跳过（注册表不可写）";
                    k.SetValue("DisplayName",     "利尔灵枢");
                    k.SetValue("DisplayVersion",  ver);
                    k.SetValue("Publisher",       "利尔灵枢");
                    k.SetValue("InstallLocation", dir);
                    // ★ 装好后的 .ico 存在就用它，否则退回安装器自身
                    string icon = Path.Combine(dir, "leal_icon_v8.ico");
                    k.SetValue("DisplayIcon",     File.Exists(icon) ? icon : Application.ExecutablePath);
                    k.SetValue("UninstallString", uninstStr);
                    string launcher = Path.Combine(dir, LAUNCHER);
                    // With the launcher present, the Modify button in Apps runs the launcher. This
                    // is the repair route described in the completion message.
                    if (File.Exists(launcher))
                    {
                        k.SetValue("ModifyPath", "\"" + launcher + "\"");
                        k.SetValue("NoModify", 0, Microsoft.Win32.RegistryValueKind.DWord);
                    }
                    else
                    {
                        k.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    }
                    // Repair is always hidden; only Modify and Uninstall are offered.
                    k.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
                }
                // The warning suffix appears when the uninstall command fell back to the installer
                // executable.
                return "已登记（" + ver + "）" + (File.Exists(uninst) ? "" : " ⚠ 用了安装包自身作卸载器");
            }
            catch (Exception ex) { return "跳过：" + ex.Message; }
        }

        /// <summary>
        /// 把老的「修复利尔灵枢.lnk」从开始菜单和旧桌面上收掉，**不重建**。
        /// 两套够了：卸载 + 正常启动（那个启动 .bat 本来就是正常用户的入口）。
        /// </summary>
        private static string RemoveLegacyRepairShortcut()
        {
            try
            {
                // Counts deleted shortcuts across the per-user and all-users Desktop and Start
                // Menu Programs folders.
                int n = 0;
                string[] roots = new string[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)
                };
                foreach (string root in roots)
                {
                    // GetFolderPath gives an empty string for a folder that does not exist on this
                    // system, so such roots are skipped.
                    if (root == null || root.Length == 0) continue;
                    try
                    {
                        string p = Path.Combine(root, REPAIR_LNK);
                        // Each folder is tried on its own; a failed delete in one does not stop
                        // the others and is not counted.
                        if (File.Exists(p)) { File.Delete(p); n++; }
                    }
                    catch { }
                }
                return n == 0 ? "没有老的（跳过）" : "已清掉 " + n + " 个";
            }
            catch (Exception ex) { return "跳过：" + ex.Message; }
        }

        /// <summary>
        /// Builds a .lnk by calling the WScript.Shell COM object through late binding, so no
        /// interop assembly is needed.
        /// </summary>
        private static void MakeLnk(string lnk, string target, string args, string workDir, string icon, string desc)
        {
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            // The ProgID lookup returns null when the COM class is not registered; this turns that
            // into a readable exception.
            if (shellType == null) throw new Exception("WScript.Shell 不可用");
            object shell = Activator.CreateInstance(shellType);
            object o = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell,
                                        new object[] { lnk });
            if (o == null) throw new Exception("CreateShortcut 返回空");
            Type t = o.GetType();
            t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, o, new object[] { target });
            // Arguments and WorkingDirectory are set only when non-empty, so they keep the shell
            // defaults otherwise.
            if (args.Length > 0)
                t.InvokeMember("Arguments", BindingFlags.SetProperty, null, o, new object[] { args });
            if (workDir.Length > 0)
                t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, o, new object[] { workDir });
            // The icon is set only if the file exists, so a missing .ico does not end up as a
            // broken icon reference.
            if (icon.Length > 0 && File.Exists(icon))
                t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, o, new object[] { icon });
            t.InvokeMember("Description", BindingFlags.SetProperty, null, o, new object[] { desc });
            // Nothing is written to disk until Save is called.
            t.InvokeMember("Save", BindingFlags.InvokeMethod, null, o, null);
        }

        // ---------- UI 线程 ----------

        private void UiSetStat(string s) { if (_silent) return; try { BeginInvoke(new SetTextD(SetStat), s); } catch { } }
        /// <summary>
        /// Both helpers do nothing in silent mode and otherwise post the update to the UI thread
        /// without waiting.
        /// </summary>
        private void UiSetBar(int v) { if (_silent) return; try { BeginInvoke(new SetIntD(SetBar), v); } catch { } }
        /// <summary>
        /// Clamps to the bar's range before assigning, because Value throws outside
        /// Minimum..Maximum; for example, 1200 becomes 1000.
        /// </summary>
        private void SetBar(int v)
        {
            try
            {
                if (v < _bar.Minimum) v = _bar.Minimum;
                if (v > _bar.Maximum) v = _bar.Maximum;
                _bar.Value = v;
            }
            catch { }
        }

        /// <summary>
        /// 安装失败：静默模式下记日志、置退出码并中止；
        /// 界面模式下把消息写进日志框并弹窗。
        /// </summary>
        private void UiFail(string msg)
        {
            // In silent mode this never returns: it records exit code 1 and throws, so the
            // "return" after each UiFail call in DoWork runs only in UI mode.
            if (_silent)
            {
                SLog("[FAIL] " + msg);
                _silentCode = 1;
                throw new SilentAbort();
            }
            // Posts a blank line and then the message, so the failure stands out in the log box.
            try { BeginInvoke(new SetTextD(Log), ""); } catch { }
            try { BeginInvoke(new SetTextD(Log), msg); } catch { }
            // The dialog is shown on the UI thread after the log lines, because BeginInvoke calls
            // run in the order they were posted.
            try { BeginInvoke(new VoidD(OnFail)); } catch { }
        }
        /// <summary>
        /// Turns the controls back on so the user can change the path and try again.
        /// </summary>
        private void OnFail()
        {
            _go.Enabled = true; _browse.Enabled = true; _dir.Enabled = true;
            MessageBox.Show("安装没能完成。\n\n详情见窗口里的日志，请截图发给客服。",
                "安装未完成", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        /// <summary>
        /// In silent mode success is only recorded; RunSilent reads _silentCode afterwards.
        /// </summary>
        private void UiDoneOk()
        {
            if (_silent)
            {
                _silentCode = 0;
                SLog("DONE: install finished");
                return;
            }
            try { BeginInvoke(new VoidD(OnDone)); } catch { }
        }
        /// <summary>
        /// Leaves the buttons disabled and then closes the form once the dialog is dismissed, so
        /// the install cannot be started twice.
        /// </summary>
        private void OnDone()
        {
            _go.Enabled = false; _browse.Enabled = false;
            MessageBox.Show("装好了！\n\n" +
                "接下来约 2-8 分钟是首次启动，浏览器会自动打开利尔灵枢。\n" +
                "以后用桌面上的「利尔灵枢」图标就行。\n\n" +
                "哪天双击图标打不开了：\n" +
                "到「设置 → 应用 → 已安装的应用」里找到「利尔灵枢」，点「修改」——\n" +
                "它会把这台电脑修好，不会动你的数据。",
                "安装完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Closing the main form ends the message loop and the installer; the launcher was
            // already started separately.
            Close();
        }

        /// <summary>
        /// Delegate types for BeginInvoke, so worker-thread calls can be marshalled to the
        /// UI-thread methods.
        /// </summary>
        private delegate void SetTextD(string s);
        private delegate void SetIntD(int i);
        private delegate void VoidD();

        /// <summary>
        /// The chosen folder replaces the text in the box; it is only checked later, in OnGo.
        /// </summary>
        private void OnBrowse(object sender, EventArgs e)
        {
            var f = new FolderBrowserDialog();
            f.Description = "选择安装目录（建议用一个短路径，例如 C:\\Pritario）";
            // An invalid current text is ignored, and the dialog opens at its default location.
            try { f.SelectedPath = _dir.Text; } catch { }
            if (f.ShowDialog() == DialogResult.OK) _dir.Text = f.SelectedPath;
        }

        private void OnGo(object sender, EventArgs e)
        {
            // Trimmed so spaces around a pasted path do not fail the format checks.
            string target = (_dir.Text == null ? "" : _dir.Text.Trim());
            // Requires drive-letter form such as D:\Apps or D:/Apps; UNC paths and relative names
            // like Pritario are rejected.
            if (target.Length < 3 || target[1] != ':' || !(target[2] == '\\' || target[2] == '/'))
            {
                MessageBox.Show("安装路径要像这样：C:\\Pritario", "路径不对", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Exactly three characters means a drive root such as C:\, which is refused.
            if (target.Length <= 3)
            {
                MessageBox.Show("请不要直接装到盘根目录（例如直接装 C:\\）。\n" +
                    "建议用 C:\\Pritario 这样的短路径。", "路径太浅", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Paths longer than MAX_BASE_ALLOW characters are refused.
            if (target.Length > MAX_BASE_ALLOW)
            {
                MessageBox.Show("路径太长了，请换个短一点的（例如 C:\\Pritario）。", "路径太长", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // 盘别和存在性：装到不存在的盘会一直报「写文件失败」，用户分不清是权限还是盘没挂上
            try
            {
                // The drive is built from the first two characters, e.g. "C:". For a drive that
                // does not exist, reading its free space throws, and this is handled below.
                DriveInfo di = new DriveInfo(target.Substring(0, 2));
                // 4 GiB computed in long arithmetic (4,294,967,296 bytes), since the value does
                // not fit in an int.
                long need = 4L * 1024 * 1024 * 1024;
                if (di.AvailableFreeSpace < need)
                {
                    MessageBox.Show("这个盘的剩余空间不够（至少要 4GB）。\n建议装到空间大一点的盘。",
                                    "空间不足", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("这个盘好像不可用：" + ex.Message, "盘符有问题", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // ★ 已经装过一份，且选的不是原来那个地方 → 必须挡一下。
            //   不挡的话，这台电脑上就会有两套利尔灵枢，3080/3180/8383 被两套抢，
            //   用户看到的就是「打不开 / 连不上 / 版本号乱跳」。
            if (_existing != null && !SamePath(target, _existing))
            {
                DialogResult ok = MessageBox.Show(
                    "这台电脑上已经装着一个「利尔灵枢」：\n\n　" + _existing + "\n\n" +
                    "你现在选的是：\n\n　" + target + "\n\n" +
                    "装到别的地方，这台电脑上就会有【两套】利尔灵枢，它们会互相抢端口，容易出现" +
                    "「打不开、连不上、版本号乱跳」这类怪问题。\n\n" +
                    "建议直接装在原来那个目录，做覆盖升级（你的绑定和员工文件都不会丢）。\n\n" +
                    "仍要装到新目录吗？",
                    "装到别的地方？", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (ok != DialogResult.Yes) return;
            }
            // The controls stay disabled until OnFail turns them back on or OnDone closes the
            // form.
            _go.Enabled = false; _browse.Enabled = false; _dir.Enabled = false;
            // A background thread keeps the window responsive. Because IsBackground is set,
            // closing the process does not wait for the thread.
            new Thread(DoWork) { IsBackground = true }.Start();
        }

        // ---------- 静默日志 ----------

        private void SLog(string s)
        {
            // Any failure while logging is swallowed, so logging can never make the silent install
            // fail.
            try
            {
                if (_silentLogPath == null)
                {
                    // Log folder under ProgramData, the same folder RegisterUpgraderTask uses for
                    // upgrader.log.
                    string dirp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PritarioData");
                    try { if (!Directory.Exists(dirp)) Directory.CreateDirectory(dirp); }
                    catch { dirp = Path.GetTempPath(); }
                    // The file name carries the time of the first log call, so each silent run
                    // gets its own upgrade-*.log.
                    _silentLogPath = Path.Combine(dirp, "upgrade-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
                }
                // Every line starts with the time of day; the file is opened and closed on each
                // call.
                File.AppendAllText(_silentLogPath, DateTime.Now.ToString("HH:mm:ss") + "  " + s + "\r\n");
            }
            catch { }
        }

        /// <summary>
        /// 静默模式安装流程（给自动升级器用）。
        /// 和界面安装的区别：解压前先把旧 node / app\node_modules 改名备份（不删除），
        /// 失败就把备份换回来；成功则删掉备份。返回退出码。
        /// </summary>
        internal int RunSilent(string[] args)
        {
            // Must be set before anything logs or calls DoWork, because every UI helper checks
            // this flag.
            _silent = true;
            string user = null;
            if (args != null)
            {
                foreach (string a in args)
                {
                    string s = (a ?? "").Trim();
                    // The match ignores case, and a later /dir= argument overrides an earlier one.
                    // Quotes and spaces are trimmed, so /dir="D:\Pritario" gives D:\Pritario.
                    if (s.ToLower().StartsWith("/dir=")) user = s.Substring(5).Trim('"', ' ');
                }
            }
            try
            {
                // Detection still runs even when /dir= is given, so the log records both values.
                _existing = DetectExisting();
                if (user != null && user.Length > 0) _silentTarget = user;
                else if (_existing != null) _silentTarget = _existing;
                else _silentTarget = DEFAULT_DIR;
            }
            catch (Exception ex)
            {
                // Exits with code 1 before anything is renamed, so there is nothing to roll back.
                SLog("[FAIL] 解析安装目录失败：" + ex.Message);
                return 1;
            }
            SLog("===== silent upgrade start =====");
            SLog("target = " + _silentTarget + "   existing = " + (_existing == null ? "(none)" : _existing));
            try
            {
                // Runs on the calling thread without a form; SilentAbort and any other exception
                // are caught just below.
                DoWork();
            }
            catch (SilentAbort) { SilentRollback(); }
            catch (Exception ex)
            {
                // An exception that is not a SilentAbort is logged with its type, and the exit
                // code is set to failure before rolling back.
                SLog("[EXC] " + ex.GetType().Name + ": " + ex.Message);
                _silentCode = 1;
                SilentRollback();
            }
            // Backups are deleted only after a full success, so a failed run keeps the .old-
            // folders that SilentRollback has restored.
            if (_silentCode == 0)
            {
                // 全部成功 → 清掉备份
                try
                {
                    if (_silentStamp != null)
                    {
                        // These names must match the ones DoWork built: the original path followed
                        // by ".old-" and the stamp.
                        string na = Path.Combine(_silentTarget, "app", "node_modules") + ".old-" + _silentStamp;
                        string nn = Path.Combine(_silentTarget, "node") + ".old-" + _silentStamp;
                        if (Directory.Exists(na)) { Directory.Delete(na, true); SLog("清理备份 app\\node_modules.old"); }
                        if (Directory.Exists(nn)) { Directory.Delete(nn, true); SLog("清理备份 node.old"); }
                    }
                }
                catch (Exception ex) { SLog("[warn] 清理备份失败（无害）：" + ex.Message); }
            }
            // The exit code and log path are the last lines of the log, which makes the outcome
            // easy to find.
            SLog("===== silent upgrade end  exit=" + _silentCode + " =====");
            SLog("log file = " + _silentLogPath);
            return _silentCode;
        }

        /// <summary>静默模式失败 → 把旧目录换回来，好让客户下次还能启动。</summary>
        private void SilentRollback()
        {
            // No stamp means DoWork stopped before the backup step, so nothing was moved.
            if (_silentStamp == null) return;
            try
            {
                string na = Path.Combine(_silentTarget, "app", "node_modules");
                string nn = Path.Combine(_silentTarget, "node");
                string bakA = na + ".old-" + _silentStamp;
                string bakN = nn + ".old-" + _silentStamp;
                if (Directory.Exists(bakA))
                {
                    // A partly extracted folder is renamed to .bad-<stamp> rather than deleted. If
                    // that rename fails, the next Move throws because the target already exists,
                    // and the catch logs it.
                    if (Directory.Exists(na))
                    {
                        try { Directory.Move(na, na + ".bad-" + _silentStamp); } catch { }
                    }
                    // Puts the backup back under its original name.
                    Directory.Move(bakA, na);
                    SLog("回滚 app\\node_modules");
                }
                // node is restored after app\node_modules; because one try covers both, a failure
                // restoring the first also skips the second.
                if (Directory.Exists(bakN))
                {
                    if (Directory.Exists(nn))
                    {
                        try { Directory.Move(nn, nn + ".bad-" + _silentStamp); } catch { }
                    }
                    Directory.Move(bakN, nn);
                    SLog("回滚 node");
                }
            }
            catch (Exception ex)
            {
                // Logged as needing manual repair; the .old- folders are left where they are.
                SLog("[FAIL] 回滚失败，需要人工处理：" + ex.Message);
            }
        }

        private void DoWork()
        {
            // Fixed once here; in silent mode a null target becomes an empty string.
            _target = _silent ? (_silentTarget == null ? "" : _silentTarget.Trim()) : _dir.Text.Trim();
            try
            {
                // In silent mode these lines go to the log file through Log's check of _silent.
                Log("安装到：" + _target);
                if (_existing != null) Log("（检测到这台机器上原有安装：" + _existing + "）");
                UiSetStat("准备中...");
                Log("");

                // 1) payload 切片（本体末尾 8 字节 = payload 长度）
                string self = Application.ExecutablePath;
                // payloadOffset starts at 0 because it is used after the using block, and
                // WriteUninstaller needs it later.
                long payloadLen, payloadOffset = 0;
                using (FileStream fs = new FileStream(self, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Files under 100 bytes cannot hold both an executable and a trailer.
                    if (fs.Length < 100)
                    {
                        UiFail("这个安装包不完整（文件太小）。请重新下载。");
                        return;
                    }
                    byte[] tail = new byte[8];
                    // Layout is [exe][zip payload][8-byte length]; the read starts 8 bytes before
                    // the end.
                    fs.Seek(-8, SeekOrigin.End);
                    int got = 0;
                    // Read may return fewer bytes than asked, so it loops until 8 bytes arrive or
                    // the stream ends.
                    while (got < 8)
                    {
                        int n = fs.Read(tail, got, 8 - got);
                        if (n <= 0) break;
                        got += n;
                    }
                    if (got != 8) { UiFail("读不到安装包数据（文件末尾不完整）。请重新下载。"); return; }
                    // The length is stored in machine byte order, which is little-endian on
                    // Windows x86/x64.
                    payloadLen = BitConverter.ToInt64(tail, 0);
                    // Example: a 50,000,000-byte file with a length of 48,000,000 gives an offset
                    // of 1,999,992, where the zip starts.
                    payloadOffset = fs.Length - 8 - payloadLen;
                    // Rejects a zero or negative length, and any length so large that the zip
                    // would start at or before byte 0.
                    if (payloadLen <= 0 || payloadOffset <= 0)
                    {
                        UiFail("这个 exe 里没有安装数据。\n（可能是把 exe 和包拆开用了；请用官网下载的完整安装包）");
                        return;
                    }
                }
                // Integer division by 1,048,576, so a 1.9 MB payload is shown as 1 MB.
                Log("安装包数据：" + (payloadLen / 1048576) + " MB");
                Log("");

                // 2) 停旧进程 + 等它们退出 + 冷却
                UiSetStat("停止旧进程...");
                // Stops only processes tied to this target, so an install in another directory
                // keeps running.
                int killed = StopOld(_target);
                Log("已停止目标目录里的旧进程：" + killed + " 个");
                // Waits up to 12 seconds; anything still alive after that is killed again inside
                // WaitGone.
                int still = WaitGone(_target, 12000);
                Log("等旧进程完全退出：" + (still > 0 ? ("还剩 " + still + " 个，已强杀") : "已全部退出"));
                // A short pause after the processes exit, before any file in the target is
                // touched.
                Thread.Sleep(600);

                // 3) ★ 静默升级专用：先把旧的 node / app\node_modules 改名备份（不删除）。
                //    改名失败（仍被占用）→ 放弃这次升级，让下次再试。
                if (_silent && Directory.Exists(_target))
                {
                    // One stamp shared by both backups, so RunSilent and SilentRollback can
                    // rebuild the same names.
                    _silentStamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                    try
                    {
                        string oldNodeModules = Path.Combine(_target, "app", "node_modules");
                        string oldNode = Path.Combine(_target, "node");
                        // Renaming instead of deleting lets SilentRollback restore a working
                        // install; on the same volume Directory.Move is a rename.
                        if (Directory.Exists(oldNodeModules))
                        {
                            string renamed = oldNodeModules + ".old-" + _silentStamp;
                            Directory.Move(oldNodeModules, renamed);
                            Log("备份 app\\node_modules -> " + Path.GetFileName(renamed));
                        }
                        if (Directory.Exists(oldNode))
                        {
                            string renamed = oldNode + ".old-" + _silentStamp;
                            Directory.Move(oldNode, renamed);
                            Log("备份 node -> " + Path.GetFileName(renamed));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A rename fails if files are still open. The run stops with code 1, and
                        // SilentRollback moves back any folder already renamed.
                        SLog("[FAIL] 备份失败，放弃升级：" + ex.Message);
                        _silentCode = 1;
                        throw new SilentAbort();
                    }
                }

                // 4) 解压
                UiSetStat("正在解压（第一次会比较久，请耐心等）...");
                // Creates the target folder, and any missing parent folders, on a fresh install.
                if (!Directory.Exists(_target)) Directory.CreateDirectory(_target);
                int total = 0, done = 0;
                int skipped = 0;
                List<string> skipNames = new List<string>();
                // The file is opened again here; ZipArchive reads the payload through SliceStream,
                // built over it with the payload's offset and length, so no temp file is written.
                using (FileStream fs = new FileStream(self, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (SliceStream ss = new SliceStream(fs, payloadOffset, payloadLen))
                using (ZipArchive zip = new ZipArchive(ss, ZipArchiveMode.Read))
                {
                    // Entries are read in archive order; total includes directory entries.
                    total = zip.Entries.Count;
                    Log("共 " + total + " 个文件，开始解压...");
                    foreach (ZipArchiveEntry e in zip.Entries)
                    {
                        // Zip paths use forward slashes, which become the Windows separator before
                        // being joined to the target.
                        string rel = e.FullName.Replace('/', Path.DirectorySeparatorChar);
                        string dest = Path.Combine(_target, rel);
                        // A directory entry's Name is empty because its FullName ends with a
                        // slash; it only creates the folder.
                        if (e.Name.Length == 0)   // 目录条目
                        {
                            if (!Directory.Exists(dest)) Directory.CreateDirectory(dest);
                            // Directory entries count toward done but do not update the progress
                            // bar.
                            done++;
                        }
                        else
                        {
                            string dir = Path.GetDirectoryName(dest);
                            // The parent folder is created first, because an entry's folder can
                            // appear after the entry itself or not appear at all.
                            if (dir != null && dir.Length > 0 && !Directory.Exists(dir))
                                Directory.CreateDirectory(dir);
                            // 写入失败（文件被占用等）先重试几次再跳过，同时把真实异常写进日志。
                            bool ok = false;
                            Exception lastErr = null;
                            // Up to 4 attempts, with 400 ms pauses after the first three failures,
                            // so a locked file costs about 1.2 s before it is given up.
                            for (int attempt = 0; attempt < 4 && !ok; attempt++)
                            {
                                // The final true allows overwriting, so an in-place upgrade
                                // replaces existing files.
                                try { e.ExtractToFile(dest, true); ok = true;
                                      if (attempt > 0) Log("  [重试成功 " + attempt + "] " + rel); }
                                catch (Exception ex) { lastErr = ex; if (attempt < 3) Thread.Sleep(400); }
                            }
                            // A failed file does not stop extraction; it is recorded here and
                            // checked below.
                            if (!ok) skipNames.Add(rel);
                            if (!ok) { Log("  [跳过] " + rel + "  (" + ((lastErr == null) ? "unknown" : lastErr.Message) + ")"); }
                            done++;
                            // Updates every 200 entries and at the last file entry. If the archive
                            // ends with a directory entry, done == total is never hit here, and
                            // the bar is set after the loop instead.
                            if ((done % 200 == 0) || done == total)
                            {
                                // Computed in long on the 0..1000 scale; for example, 600 of 1500
                                // gives 400, shown as 40%.
                                int v = (int)((done * 1000L) / (total == 0 ? 1 : total));
                                if (v > 1000) v = 1000;
                                UiSetBar(v);
                                UiSetStat("正在解压 " + done + " / " + total + "（" + (v / 10) + "%）");
                            }
                        }
                    }

                }
                // Forces the bar to 100% whatever the last progress update was.
                UiSetBar(1000);
                Log("解压完成，共 " + done + " 个条目。");

                // 关键件（node 本体 / dsh）被跳过 → 这次安装算失败
                foreach (string r in skipNames)
                {
                    // Critical means a path under the top-level node folder, or inside the dsh
                    // package folder. Other skipped files are only logged and do not fail the
                    // install.
                    if (r.StartsWith("node" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                        r.IndexOf("@deepseek-ai" + Path.DirectorySeparatorChar + "dsh", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        skipped++;
                        Log("  [关键件被跳过] " + r);
                    }
                }
                // Any critical skip fails the run, and in silent mode that leads to rollback.
                if (skipped > 0)
                {
                    UiFail("有 " + skipped + " 个关键文件没能写入（被占用）。\n\n" +
                        "请重启电脑后，再运行一次安装包。\n" +
                        "把上面的日志截图发给客服。");
                    return;
                }

                // ★ 只跑 `node --version` 核验 node.exe 已替换且可执行，不产生常驻进程。
                string nodeExe = Path.Combine(_target, "node\\node.exe");
                string probe = RunCapture(nodeExe, "--version", 20000);
                Log("node 版本：" + probe);
                // The output must contain "v24": "v24.1.0" passes, "v22.3.0" fails. A null result
                // means the exe was missing, failed to start or timed out.
                if (probe == null || probe.Trim().Length == 0 || !probe.Contains("v24"))
                {
                    UiFail("解压后 node 版本不对（" + (probe == null ? "起不来" : probe.Trim()) + "）。\n\n" +
                        "多半是 node.exe 被占用没替换掉。请重启电脑后再装一次。");
                    return;
                }
                string launcher = Path.Combine(_target, LAUNCHER);
                // The launcher must exist, because it is started below and used as the registry's
                // ModifyPath.
                if (!File.Exists(launcher))
                {
                    UiFail("解压完了，但没找到「" + LAUNCHER + "」。\n请把上面的日志截图发给客服。");
                    return;
                }

                // 5) 安装器自己留一份卸载器 + 登记「程序和功能」那一行
                UiSetStat("登记卸载信息...");
                // Copies the uninstaller before the registry step, so WriteUninstallEntry finds it
                // and does not fall back to the installer.
                Log("随包卸载器：" + WriteUninstaller(_target, payloadOffset));
                // Also depends on the extracted VERSION.txt and launcher, so it must come after
                // extraction.
                Log("卸载信息：" + WriteUninstallEntry(_target));
                Log("老桌面修复图标：" + RemoveLegacyRepairShortcut());

                // ★ 安装目录收紧：计划任务以 SYSTEM 跑这里的 upgrader.ps1，普通用户不能改它。去掉继承（盘根下的新目录
                //   会继承「普通用户可修改」）；SYSTEM、管理员完全控制，普通用户只读执行。收不紧就不注册升级器。
                int lockRc = RunHidden("icacls", "\"" + _target.TrimEnd('\\', '/') + "\" /inheritance:r /grant:r \"*S-1-5-18:(OI)(CI)F\" \"*S-1-5-32-544:(OI)(CI)F\" \"*S-1-5-32-545:(OI)(CI)RX\"", 30000);
                // Negative codes come from RunHidden: no process, timeout or launch error.
                Log("安装目录授权（普通用户只读执行）：" + (lockRc == 0 ? "成功" : "退出码 " + lockRc));

                // ★ 工作区授权：已认证用户（*S-1-5-11）完全控制。失败不影响安装继续。
                try
                {
                    // The workspace is created if needed, then made writable again for
                    // authenticated users after the whole folder was locked to read-only.
                    string wk = Path.Combine(_target, "workspace");
                    if (!Directory.Exists(wk)) Directory.CreateDirectory(wk);
                    // /grant adds this rule to what the workspace already inherits from the locked
                    // folder.
                    int rc = RunHidden("icacls", "\"" + wk + "\" /grant \"*S-1-5-11:(OI)(CI)F\"", 30000);
                    Log("工作区授权（已认证用户 → 完全控制）：" + (rc == 0 ? "成功" : "退出码 " + rc + "（不影响安装）"));
                }
                catch (Exception ex) { Log("  [跳过] 工作区授权（" + ex.Message + "）"); }

                // ★ 自动升级器：计划任务 PritarioUpgrader（SYSTEM，登录后 5 分钟 + 每 2 小时）。
                try { Log("自动升级器：" + (lockRc == 0 ? RegisterUpgraderTask(_target) : "跳过（安装目录没收紧，普通用户能改 upgrader.ps1）")); }
                catch (Exception ex) { Log("  [跳过] 注册升级器（" + ex.Message + "）"); }

                // 6) 交给启动器（静默模式不起）
                UiSetStat("正在启动利尔灵枢（首次启动约 2-8 分钟）...");
                Log("");
                Log("接下来交给「启动利尔灵枢.bat」：");
                Log("  · 清理依赖链接 → 起引擎(3080) → 起灵枢桥(8383) → 建桌面图标 → 打开浏览器");
                // In silent mode the launcher is not started; the message names what handles the
                // restart instead.
                if (_silent) SLog("静默模式：不启界面/桥（交给桥预置的重启任务；避免以管理员身份跑 node）");
                else
                {
                    // UseShellExecute must be true to open a .bat through its file association; a
                    // failure here is only a warning.
                    try { Process.Start(new ProcessStartInfo { FileName = launcher, WorkingDirectory = _target, UseShellExecute = true }); }
                    catch (Exception ex) { Log("[warn] 拉起启动器失败（不影响安装结果，可手动双击图标）：" + ex.Message); }
                }

                Log("");
                Log("========================================");
                Log(" 装好了！");
                Log(" 以后就用桌面上的「利尔灵枢」图标启动。");
                Log(" 如果浏览器没自动打开，双击桌面图标即可。");
                Log(" 哪天双击图标打不开了：设置 → 应用 → 已安装的应用 →「利尔灵枢」→「修改」。");
                Log("========================================");
                UiSetStat("已完成");
                // Runs after the final log lines; in silent mode this leaves _silentCode at 0.
                UiDoneOk();
            }
            catch (Exception ex)
            {
                // In UI mode any unexpected error is shown to the user; in silent mode this is
                // also where a SilentAbort is re-raised, as described at the field.
                UiFail("出错了：" + ex.Message + "\n\n请把上面的日志截图发给客服。");
            }
        }

        // ---------- 进程 ----------

        private int CountAlive(string target)
        {
            // Counts matching processes without killing them; WaitGone uses it to poll.
            int n = 0;
            // With the separator added, C:\Pritario\ does not match processes under C:\Pritario2\.
            target = target.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;   // 带分隔符比，免得误中同名前缀的兄弟目录
            try
            {
                foreach (Process p in Process.GetProcessesByName("node"))
                {
                    try
                    {
                        // Reading MainModule can throw, for example for processes of another user
                        // or bitness; such processes are not counted.
                        string fn = p.MainModule.FileName;
                        if (fn != null && fn.StartsWith(target, StringComparison.OrdinalIgnoreCase)) n++;
                    }
                    catch { }
                }
            }
            catch { }
            try
            {
                // Script hosts are matched by their command line, which must contain the target
                // path.
                string q = "SELECT ProcessId,CommandLine FROM Win32_Process WHERE Name='ws" +
                           "cript.exe' OR Name='cs" + "cript.exe'";
                var s = new ManagementObjectSearcher(q);
                foreach (ManagementObject mo in s.Get())
                {
                    object cl = mo["CommandLine"];
                    // Command lines WMI cannot read come back null and are not counted.
                    if (cl != null && cl.ToString().IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0) n++;
                }
            }
            catch { }
            return n;
        }

        /// <summary>杀掉**本安装目录**里的旧进程。返回杀掉数。</summary>
        private int StopOld(string target)
        {
            // Same matching rules as CountAlive, but each match is killed.
            int killed = 0;
            target = target.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;   // 带分隔符比，免得误中同名前缀的兄弟目录
            try
            {
                foreach (Process p in Process.GetProcessesByName("node"))
                {
                    try
                    {
                        string fn = p.MainModule.FileName;
                        if (fn != null && fn.StartsWith(target, StringComparison.OrdinalIgnoreCase))
                        {
                            // Kill does not wait for the process to exit; WaitGone does that
                            // afterwards.
                            p.Kill();
                            killed++;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            try
            {
                // 旧安装的辅助引擎 / 灵枢桥是脚本宿主跑的，CommandLine 里一定有安装目录；
                // 不杀它们，新装上去也起不来，客户看到「装了还是没变化」。
                string q = "SELECT ProcessId,CommandLine FROM Win32_Process WHERE Name='ws" +
                           "cript.exe' OR Name='cs" + "cript.exe'";
                var s = new ManagementObjectSearcher(q);
                foreach (ManagementObject mo in s.Get())
                {
                    try
                    {
                        object cl = mo["CommandLine"];
                        if (cl == null) continue;
                        string cmd = cl.ToString();
                        if (cmd.IndexOf(target, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // Looks up the process by the ProcessId from WMI; a process that has
                        // already exited throws and is skipped.
                        Process.GetProcessById(Convert.ToInt32(mo["ProcessId"])).Kill();
                        killed++;
                    }
                    catch { }
                }
            }
            catch { }
            return killed;
        }

        /// <summary>等旧进程完全退出。到点还不退 → 强杀并复核一次。返回最终还活着的个数。</summary>
        private int WaitGone(string target, int timeoutMs)
        {
            // Polls every 250 ms, so a 12000 ms timeout allows up to 48 checks and returns 0 as
            // soon as none are left.
            int waited = 0;
            while (waited < timeoutMs)
            {
                if (CountAlive(target) == 0) return 0;
                Thread.Sleep(250);
                waited += 250;
            }
            // After the timeout, the remaining processes are killed once more, given 500 ms, and
            // recounted; the count is what the caller logs.
            StopOld(target);
            Thread.Sleep(500);
            return CountAlive(target);
        }

        /// <summary>起个外部小命令拿输出（node --version 这类）。超时就杀。</summary>
        private static string RunCapture(string exe, string args, int timeoutMs)
        {
            try
            {
                // null tells the caller the program is missing, could not run, or timed out.
                if (!File.Exists(exe)) return null;
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = exe; psi.Arguments = args;
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                // Both streams are redirected so nothing shows in a console; only stdout is
                // returned.
                psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    if (p == null) return null;
                    string outs = p.StandardOutput.ReadToEnd();
                    // Stderr is read and thrown away.
                    p.StandardError.ReadToEnd();
                    // On timeout the process is killed and null is returned, even if some output
                    // was already read.
                    if (!p.WaitForExit(timeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        return null;
                    }
                    return outs;
                }
            }
            catch { return null; }
        }
        /// <summary>
        /// Returns the child's exit code, or -1 if no process was returned, -2 on timeout (the
        /// process is killed), -3 on any launch exception. Callers treat only 0 as success.
        /// </summary>
        private static int RunHidden(string exe, string args, int timeoutMs)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = exe; psi.Arguments = args;
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process p = Process.Start(psi))
                {
                    if (p == null) return -1;
                    if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } return -2; }
                    return p.ExitCode;
                }
            }
            catch { return -3; }
        }

        // ---------- 计划任务 ----------

        /// <summary>
        /// 注册自动升级器计划任务 PritarioUpgrader。成功返回简述；注册失败返回原因。
        /// SYSTEM 身份；登录后 5 分钟 + 每 2 小时 + 错过补跑；
        /// `MultipleInstances=IgnoreNew` + `ExecutionTimeLimit=PT30M`。
        /// 任务动作是一个小批处理，避免计划任务命令行里的引号嵌套。
        /// </summary>
        private string RegisterUpgraderTask(string target)
        {
            // The task runs upgrader.ps1 from the install folder; without it nothing is
            // registered.
            string up = Path.Combine(target, "upgrader.ps1");
            if (!File.Exists(up)) return "跳过（包里没有 upgrader.ps1）";

            // ★ 计划任务拿到的 PATH 里未必有 System32，所以写 powershell.exe 的全路径。
            const string PS_ABS = "C:\\Windows\\System32\\WindowsPowerShell\\v1.0\\powershell.exe";
            // Same ProgramData folder as SLog; the task's batch file, XML and upgrader.log all go
            // here.
            string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PritarioData");
            try { if (!Directory.Exists(logPath)) Directory.CreateDirectory(logPath); } catch { }
            string upgLog = Path.Combine(logPath, "upgrader.log");
            // 内层批处理：引号和输出重定向都写在批文内
            string runBat = Path.Combine(logPath, "_upgrader-run.cmd");
            StringBuilder rb = new StringBuilder();
            rb.AppendLine("@echo off");
            rb.AppendLine("rem 自动生成（安装器写入），请勿手改。给计划任务用，避免引号嵌套。");
            // A single line that runs PowerShell on the script and appends both stdout and stderr
            // to upgrader.log.
            rb.AppendLine("\"" + PS_ABS + "\" -NoProfile -ExecutionPolicy Bypass -File \"" + up + "\" >> \"" + upgLog + "\" 2>&1");
            // Written in the system ANSI code page so cmd.exe reads non-ASCII paths in the batch
            // file correctly; it is overwritten on every install.
            File.WriteAllText(runBat, rb.ToString(), Encoding.Default);

            string xml = Path.Combine(logPath, "upgrader-task.xml");

            // XML 转义（&、<、>、"）
            Func<string, string> xmlEscape = delegate(string s) {
                // & is replaced first, so the entities added afterwards are not escaped again:
                // "a&b<c" becomes "a&amp;b&lt;c".
                return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
            };

            StringBuilder sb = new StringBuilder();
            // The declared UTF-16 must match the encoding used when the file is written below.
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-16\"?>");
            sb.AppendLine("<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">");
            sb.AppendLine("  <RegistrationInfo><Description>利尔灵枢自动升级器：登录后 5 分钟检查一次，之后每 2 小时检查一次；错过会补跑</Description></RegistrationInfo>");
            sb.AppendLine("  <Triggers>");
            // Runs 5 minutes after any user logs on.
            sb.AppendLine("    <LogonTrigger><Enabled>true</Enabled><Delay>PT5M</Delay></LogonTrigger>");
            // A daily trigger whose 2-hour repetition lasts one day, so together they give a run
            // every 2 hours around the clock.
            sb.AppendLine("    <CalendarTrigger><StartBoundary>2026-01-01T08:00:00</StartBoundary><Enabled>true</Enabled>");
            sb.AppendLine("      <Repetition><Interval>PT2H</Interval><Duration>P1D</Duration><StopAtDurationEnd>false</StopAtDurationEnd></Repetition>");
            sb.AppendLine("      <ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay></CalendarTrigger>");
            sb.AppendLine("  </Triggers>");
            // Runs as the well-known SYSTEM account; this is why the install folder has to be
            // locked first.
            sb.AppendLine("  <Principals><Principal id=\"Author\"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal></Principals>");
            sb.AppendLine("  <Settings>");
            // A run that starts while one is still active is skipped rather than queued or run in
            // parallel.
            sb.AppendLine("    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>");
            sb.AppendLine("    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>");
            sb.AppendLine("    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>");
            // Runs missed while the machine was off start as soon as it is available again.
            sb.AppendLine("    <StartWhenAvailable>true</StartWhenAvailable>");
            sb.AppendLine("    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>");
            sb.AppendLine("    <AllowHardTerminate>true</AllowHardTerminate>");
            // Task Scheduler stops any run still going after 30 minutes.
            sb.AppendLine("    <ExecutionTimeLimit>PT30M</ExecutionTimeLimit>");
            sb.AppendLine("    <Enabled>true</Enabled>");
            sb.AppendLine("  </Settings>");
            // The action is only the batch file's path, escaped for XML, so no quotes need nesting
            // inside the task.
            sb.AppendLine("  <Actions Context=\"Author\"><Exec><Command>" + xmlEscape(runBat) + "</Command></Exec></Actions>");
            sb.AppendLine("</Task>");
            // Little-endian UTF-16 with a BOM, matching the XML declaration.
            File.WriteAllText(xml, sb.ToString(), new UnicodeEncoding(false, true));   // BOM + UTF-16
            Log("  task xml: " + xml);

            // /F replaces any existing task with the same name, so reinstalling updates it rather
            // than failing.
            int rc = RunHidden("schtasks.exe", "/Create /TN \"PritarioUpgrader\" /XML \"" + xml + "\" /F", 30000);
            // A non-zero code, including RunHidden's negative codes, is reported as a failure but
            // does not fail the install.
            if (rc != 0)
                return "注册失败（schtasks 退出码 " + rc + "，不影响安装，可手工补）";
            return "已注册 PritarioUpgrader（SYSTEM / 登录后5分钟 + 每2小时轮询 / 错过补跑）";
        }
    }
}
