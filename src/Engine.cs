using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
#if D2D
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DXGI;
#endif

namespace Zalbevel
{
    internal sealed class FrameLoop
    {
        private readonly Dispatcher ui;
        private readonly Action frame;
        private volatile bool running;
        private Thread thread;

        public FrameLoop(Dispatcher ui, Action frame) { this.ui = ui; this.frame = frame; }

        [DllImport("dwmapi.dll")] private static extern int DwmFlush();
        [DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint ms);

        public void Start()
        {
            running = true;
            try { timeBeginPeriod(1); } catch { }
            thread = new Thread(Run) { IsBackground = true, Name = "Zalbevel frames", Priority = ThreadPriority.AboveNormal };
            thread.Start();
        }

        public void Stop() { running = false; }

        private void Run()
        {
            bool vsync = true;
            while (running)
            {
                if (vsync) { try { if (DwmFlush() != 0) vsync = false; } catch { vsync = false; } }
                if (!vsync) Thread.Sleep(15);
                try { ui.Invoke(frame, DispatcherPriority.Render); }
                catch (TaskCanceledException) { break; }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { App.Log(ex); Thread.Sleep(100); }
            }
        }
    }

    internal static class FolderIcons
    {
        private static readonly string[] Names = { "fold_tree", "fold_flake", "fold_gift", "fold_snow", "fold_santa", "fold_lights" };
        private static readonly HashSet<string> SkipNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "node_modules", "$RECYCLE.BIN", "AppData" };

        private static readonly object gate = new object();
        private static readonly Dictionary<string, string> mine = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static volatile int generation;
        private static volatile bool enabled;
        private static bool loaded;

        private const int SHCNE_UPDATEITEM = 0x00002000, SHCNE_UPDATEDIR = 0x00001000, SHCNE_ASSOCCHANGED = 0x08000000;
        private const uint SHCNF_PATHW = 0x0005, SHCNF_FLUSHNOWAIT = 0x3000, SHCNF_IDLIST = 0x0000;
        private const uint FCSM_ICONFILE = 0x00000010, FCS_FORCEWRITE = 0x00000002;

        public static event Action<string> Status;
        public static string LastStatus = "";
        private static int failed;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool WritePrivateProfileString(string section, string key, string value, string file);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder ret, int size, string file);
        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern void SHChangeNotify(int eventId, uint flags, string item1, IntPtr item2);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFOLDERCUSTOMSETTINGS
        {
            public uint dwSize, dwMask;
            public IntPtr pvid;
            public IntPtr pszWebViewTemplate;
            public uint cchWebViewTemplate;
            public IntPtr pszWebViewTemplateVersion, pszInfoTip;
            public uint cchInfoTip;
            public IntPtr pclsid;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.LPWStr)] public string pszIconFile;
            public uint cchIconFile;
            public int iIconIndex;
            public IntPtr pszLogo;
            public uint cchLogo;
        }
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetSetFolderCustomSettings(ref SHFOLDERCUSTOMSETTINGS pfcs, string pszPath, uint dwReadWrite);

        // Writing the same IconResource triple by hand seems to be enough, but Explorer keeps it in its own cache
        // until it is asked to forget. SHGetSetFolderCustomSettings(FORCEWRITE) is the shell API intended for exactly
        // this, and it also sets FOLDER_ATTRIBUTE_CUSTOMICON correctly.
        private static bool ShellSetIcon(string dir, string file, int index)
        {
            try
            {
                var s = new SHFOLDERCUSTOMSETTINGS { dwMask = FCSM_ICONFILE, pszIconFile = file, cchIconFile = 0, iIconIndex = index };
                s.dwSize = (uint)Marshal.SizeOf(typeof(SHFOLDERCUSTOMSETTINGS));
                return SHGetSetFolderCustomSettings(ref s, dir, FCS_FORCEWRITE) == 0;
            }
            catch (Exception ex) { App.Log(ex); return false; }
        }

        private static void ParseIcon(string s, out string file, out int index)
        {
            file = s; index = 0;
            int c = s.LastIndexOf(',');
            int i;
            if (c > 0 && int.TryParse(s.Substring(c + 1).Trim(), out i)) { file = s.Substring(0, c); index = i; }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindFirstFile(string name, out WIN32_FIND_DATA data);
        [DllImport("kernel32.dll")] private static extern bool FindClose(IntPtr h);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);
        // FILETIMEs are two DWORDs, so the fields pack on 4 bytes, as the native struct does.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        private struct WIN32_FIND_DATA
        {
            public uint attr; public long c, a, w; public uint sizeHigh, sizeLow, reserved0, reserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string alt;
        }

        private static bool IsLink(string path)
        {
            try
            {
                IntPtr h = FindFirstFile(path.TrimEnd('\\'), out var d);
                if (h == new IntPtr(-1)) return false;       // can't prove it's a link — keep the old rule
                FindClose(h);
                const uint REPARSE = 0x400;
                if ((d.attr & REPARSE) == 0) return false;   // plain directory
                const uint M_LINK = 0xA0000003, M_ALT = 0xA000000C;
                return d.reserved0 == M_LINK || d.reserved0 == M_ALT;   // junction / symlink, not OneDrive
            }
            catch { return false; }
        }

        public static void SetEnabled(bool on)
        {
            int gen = Interlocked.Increment(ref generation);
            enabled = on;
            new Thread(() => {
                try
                {
                    // only one of Apply/Remove at a time — otherwise a late "remove" can stomp a fresh "apply"
                    lock (gate)
                    {
                        if (gen != generation) return;   // something newer already took over
                        Load();
                        if (on) { ApplyAll(gen); StartWatching(); }
                        else { StopWatching(); RemoveAll(gen); }
                    }
                }
                catch (Exception ex) { App.Log(ex); }
            }) { IsBackground = true, Priority = ThreadPriority.BelowNormal }.Start();
        }

        // Synchronous, for process exit — a background thread gets killed before it can fix anything
        public static void RemoveAllNow()
        {
            int gen = Interlocked.Increment(ref generation);
            enabled = false;
            lock (gate) { Load(); StopWatching(); RemoveAll(gen); }
        }

        public static int Count { get { lock (mine) return mine.Count; } }

        private static IEnumerable<string> Roots()
        {
            var r = new List<string>();
            void add(Environment.SpecialFolder f){ try { string p = Environment.GetFolderPath(f); if (!string.IsNullOrEmpty(p) && Directory.Exists(p)) r.Add(p); } catch { } }
            add(Environment.SpecialFolder.DesktopDirectory);
            add(Environment.SpecialFolder.Personal);
            add(Environment.SpecialFolder.MyPictures);
            add(Environment.SpecialFolder.MyMusic);
            add(Environment.SpecialFolder.MyVideos);
            string dl = DownloadsPath();
            if (dl != null && Directory.Exists(dl)) r.Add(dl);
            return r.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static string DownloadsPath()
        {
            try
            {
                Guid g = new Guid("374DE290-123F-4565-9164-39C4925E467B");
                if (SHGetKnownFolderPath(g, 0, IntPtr.Zero, out IntPtr p) == 0)
                { string s = Marshal.PtrToStringUni(p); Marshal.FreeCoTaskMem(p); return s; }
            }
            catch { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        // The top of a root is always fine; one level below is only OK for a real directory — no
        // reparse points, no hidden/system, and not a OneDrive placeholder (those show as plain
        // folders with the cloud in the corner, and writing an icon there can hydrate or confuse sync).
        private static bool InScope(string path, List<string> roots)
        {
            path = path.TrimEnd('\\');
            if (roots.Any(r => string.Equals(r.TrimEnd('\\'), path, StringComparison.OrdinalIgnoreCase))) return true;
            string parent = Path.GetDirectoryName(path);
            if (parent == null || !roots.Any(r => string.Equals(r.TrimEnd('\\'), parent, StringComparison.OrdinalIgnoreCase))) return false;
            string name = Path.GetFileName(path);
            if (name.StartsWith(".") || SkipNames.Contains(name)) return false;
            try
            {
                var a = File.GetAttributes(path);
                if ((a & FileAttributes.Directory) == 0) return false;
                if ((a & FileAttributes.Hidden) != 0) return false;
                // A real link must go — following one might send the icon out of scope.
                // But a OneDrive/dehydrated folder is also a reparse point (cloud placeholder), and
                // passes every other test; the icon lives in desktop.ini next to its name, so it
                // survives the files being downloaded — and properly shows the snowy folder.
                if ((a & FileAttributes.ReparsePoint) != 0 && IsLink(path)) return false;
            }
            catch { return false; }
            return true;
        }

        private static string IconFor(string path)
        {
            uint h = 5381; foreach (byte b in System.Text.Encoding.UTF8.GetBytes(Path.GetFileName(path.TrimEnd('\\')) ?? "")) h = h * 33 + b;
            string name = Names[h % (uint)Names.Length];
            Directory.CreateDirectory(IconDir);
            string dst = Path.Combine(IconDir, name + ".ico");
            if (!File.Exists(dst))
                using (var s = Res.Stream("fold." + name + ".ico")) { if (s == null) return null; using (var f = File.Create(dst + ".part")) s.CopyTo(f); File.Move(dst + ".part", dst); }
            return dst;
        }

        private static string IconDir { get { return Path.Combine(Settings.Dir, "icons"); } }
        private static string RecordPath { get { return Path.Combine(Settings.Dir, "folder-icons.txt"); } }

        private static string Ini(string dir) { return Path.Combine(dir, "desktop.ini"); }

        private static string ReadIcon(string dir)
        {
            string ini = Ini(dir);
            if (!File.Exists(ini)) return "";
            var sb = new System.Text.StringBuilder(1024);
            GetPrivateProfileString(".ShellClassInfo", "IconResource", "", sb, sb.Capacity, ini);
            if (sb.Length > 0) return sb.ToString();
            GetPrivateProfileString(".ShellClassInfo", "IconFile", "", sb, sb.Capacity, ini);
            if (sb.Length == 0) return "";
            string f = sb.ToString();
            GetPrivateProfileString(".ShellClassInfo", "IconIndex", "0", sb, sb.Capacity, ini);
            return f + "," + sb;   // no index present means resource 0, and saying so changes nothing
        }

        private static bool IsOurs(string icon) { return icon.IndexOf(Path.Combine("Zalbevel", "icons"), StringComparison.OrdinalIgnoreCase) >= 0; }

        // A custom icon already sits on this folder — it's ours, or the user's. If it's ours, put it on the list once so
        // it stops being looked at on every pass; if it's the user's, leave it exactly as it is.
        private static bool Decorate(string dir, List<string> roots)
        {
            string cur0 = ReadIcon(dir);

            if (IsOurs(cur0))
            {
                lock (mine) if (!mine.ContainsKey(dir)) mine[dir] = "";   // leftover of ours — the user's is the one worth remembering
                return false;
            }

            // The top of Downloads, Desktop or Documents counts as a custom icon too — but that one is
            // ours, left over from an older version, so it still gets taken down.
            bool isRoot = roots.Any(r => string.Equals(r.TrimEnd('\\'), dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
            if (cur0 != "" && !isRoot) return false;
            string src = IconFor(dir); if (src == null) return false;
            string ini = Ini(dir);
            try
            {
                // Explorer only asks for a folder's icon when it (re)reads the folder — the same class
                // used to keep the old icon in a cache, so nothing visible happened until a restart.
                // Changing the icon location alone doesn't always surface the new file: Explorer keeps
                // its per-icon cache and shows the old one (it even looks back at the previous file when
                // that was our own default, so it looks like a belated update, not a failure). The shell
                // API says it right out — SHGetSetFolderCustomSettings + FCS_FORCEWRITE — and is the path
                // Windows itself uses. Fall back to writing the triple by hand if that can't be inside.
                if (!ShellSetIcon(dir, src, 0))
                {
                    if (File.Exists(ini)) File.SetAttributes(ini, FileAttributes.Normal);
                    else File.WriteAllText(ini, "[.ShellClassInfo]\r\n", System.Text.Encoding.Unicode);
                    if (!WritePrivateProfileString(".ShellClassInfo", "IconResource", src + ",0", ini)) { failed++; return false; }
                    File.SetAttributes(ini, FileAttributes.Hidden | FileAttributes.System);
                }
                // Explorer only honours the ini while the folder itself is read-only
                FileAttributes fa = File.GetAttributes(dir);
                if ((fa & (FileAttributes.ReadOnly | FileAttributes.System)) == 0) File.SetAttributes(dir, fa | FileAttributes.ReadOnly);
                if (!IsOurs(ReadIcon(dir))) { failed++; App.Log(new Exception("folder icon not applied: " + dir)); return false; }
                lock (mine) mine[dir] = cur0;
                Refresh(dir);
                return true;
            }
            catch (Exception ex) { failed++; App.Log(ex); return false; }
        }

        private static bool Undecorate(string dir, string prev)
        {
            string ini = Ini(dir);
            try
            {
                if (!Directory.Exists(dir) || !File.Exists(ini)) return true;
                if (!IsOurs(ReadIcon(dir))) return true;   // it already points somewhere else — leave it alone
                if (!string.IsNullOrEmpty(prev))
                {
                    string f; int idx; ParseIcon(prev, out f, out idx);
                    if (ShellSetIcon(dir, f, idx) && !IsOurs(ReadIcon(dir))) { Refresh(dir); return true; }
                }
                File.SetAttributes(ini, FileAttributes.Normal);
                WritePrivateProfileString(".ShellClassInfo", "IconResource", string.IsNullOrEmpty(prev) ? null : prev, ini);
                WritePrivateProfileString(".ShellClassInfo", "IconFile", null, ini);
                WritePrivateProfileString(".ShellClassInfo", "IconIndex", null, ini);
                // Only the [.ShellClassInfo] header left over? Then tidy the empty one away
                var rest = File.ReadAllLines(ini).Where(l => l.Trim().Length > 0 && !l.Trim().StartsWith("[")).ToList();
                if (rest.Count == 0) File.Delete(ini);
                else File.SetAttributes(ini, FileAttributes.Hidden | FileAttributes.System);
                Refresh(dir);
                return true;
            }
            // A folder that could not be restored stays in the record and is tried again.
            catch { return false; }
        }

        private static void Refresh(string dir)
        {
            try
            {
                SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_PATHW | SHCNF_FLUSHNOWAIT | SHCNF_IDLIST, dir, IntPtr.Zero);
                string parent = Path.GetDirectoryName(dir.TrimEnd('\\')); if (parent != null) SHChangeNotify(SHCNE_UPDATEDIR, SHCNF_PATHW | SHCNF_FLUSHNOWAIT | SHCNF_IDLIST, parent, IntPtr.Zero);
            }
            catch { }
        }

        private static void ApplyAll(int gen)
        {
            Say(Lang.T("Украшаю папки…", "Decorating folders…"));
            failed = 0;
            var roots = Roots().ToList();
            // Forget what's no longer in scope; a recorded folder keeps its own old icon
            foreach (var kv in mine.ToList()) if (gen != generation || !enabled) { Save(); return; }
                else if (!InScope(kv.Key, roots) && Undecorate(kv.Key, kv.Value)) lock (mine) mine.Remove(kv.Key);
            foreach (string root in roots)
            {
                if (gen != generation || !enabled) { Save(); return; }
                Decorate(root, roots);
                string[] kids;
                try { kids = Directory.GetDirectories(root); } catch { continue; }
                foreach (string dir in kids)
            {
                    if (gen != generation || !enabled) { Save(); return; }
                    if (InScope(dir, roots)) Decorate(dir, roots);
                }
            }
            Save();
            try { SHChangeNotify(SHCNE_ASSOCCHANGED, 0, IntPtr.Zero, IntPtr.Zero); } catch { }
            Say(Lang.T("Новогодних папок: ", "New Year folders: ") + Count + (failed > 0 ? Lang.T(" · не удалось: ", " · failed: ") + failed : ""));
        }

        private static void RemoveAll(int gen)
        {
            Say(Lang.T("Возвращаю обычные иконки…", "Restoring the usual icons…"));
            foreach (var kv in mine.ToList()) if (gen != generation || enabled) { Save(); return; }
                else if (Undecorate(kv.Key, kv.Value)) lock (mine) mine.Remove(kv.Key);
            Save();
            try { SHChangeNotify(SHCNE_ASSOCCHANGED, 0, IntPtr.Zero, IntPtr.Zero); } catch { }
            Say("");
        }

        private static void Load()
        {
            if (loaded) return;
            loaded = true;
            try
            {
                if (!File.Exists(RecordPath)) return;
                foreach (string line in File.ReadAllLines(RecordPath, System.Text.Encoding.UTF8))
                { if (line.Length == 0) continue; var t = line.Split('\t'); lock (mine) mine[t[0]] = t.Length > 1 ? t[1] : ""; }
            }
            catch { }
        }

        private static void Save()
        {
            try { List<string> lines; lock (mine) lines = mine.Select(kv => kv.Key + "\t" + kv.Value).OrderBy(x => x).ToList(); File.WriteAllLines(RecordPath, lines, System.Text.Encoding.UTF8); }
            catch { }
        }

        private static void Say(string s) { LastStatus = s; try { var h = Status; if (h != null) h(s); } catch { } }

        // New folders on the desktop / Documents / Downloads appear later — without this they'd stay plain
        private static readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();

        private static void StartWatching()
        {
            if (watchers.Count > 0) return;
            foreach (string root in Roots())
            {
                try
                {
                    var w = new FileSystemWatcher(root) { NotifyFilter = NotifyFilters.DirectoryName, IncludeSubdirectories = false };
                    w.Created += (s, e) => OnNew(e.FullPath);
                    w.Renamed += (s, e) => OnNew(e.FullPath);
                    w.EnableRaisingEvents = true;
                    watchers.Add(w);
                }
                catch { }
            }
        }

        private static void StopWatching()
        {
            foreach (var w in watchers) { try { w.EnableRaisingEvents = false; w.Dispose(); } catch { } }
            watchers.Clear();
        }

        // A folder being created is still empty at that moment — give it a moment first
        private static void OnNew(string path)
        {
            ThreadPool.QueueUserWorkItem(_ => {
                Thread.Sleep(1500);
                lock (gate)
                {
                    if (!enabled || !Directory.Exists(path)) return;
                    var roots = Roots().ToList();
                    if (!InScope(path, roots)) return;
                    if (Decorate(path, roots)) { Save(); Say(Lang.T("Новогодних папок: ", "New Year folders: ") + Count); }
                }
            });
        }
    }
}
