using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zalbevel
{
    // Свои треки пользователя и распаковка встроенных ресурсов
    // в папку music рядом с настройками.
    static class PlayerLibrary
    {
        public  static System.Collections.Generic.List<string> CustomPaths
        {
            // A missing setting or an empty string yields an empty list, because empty segments
            // are dropped.
            get { return (Settings.Shared.S("playerFiles") ?? "").Split('|')
                        .Where(s => s.Length > 0).ToList(); }
            set { Settings.Shared.Set("playerFiles", string.Join("|", value), false); }
        }

        /// <summary>Распаковать ресурс на диск и вернуть путь: так
        /// плееру нужен обычный файл.</summary>
        internal  static string Extract(string name)
        {
            var dir = Path.Combine(Settings.Dir, "music");
            // A failure here is ignored; File.Create then throws, and null is returned.
            try { Directory.CreateDirectory(dir); } catch { }
            var dst = Path.Combine(dir, name);
            try
            {
                // An existing file is reused and never overwritten. The copy is made beside it and
                // renamed once whole, so a copy that breaks off is made again next time.
                if (!File.Exists(dst))
                    using (var s = Res.Stream("music." + name))
                    {
                        // A missing resource returns null and creates no file.
                        if (s == null) return null;
                        using (var f = File.Create(dst + ".part")) s.CopyTo(f);
                        File.Move(dst + ".part", dst);
                    }
                return dst;
            }
            catch { return null; }
        }

        internal static bool Pending { get { return false; } }

        /// <summary>Треки: свои файлы из настроек, которые есть на диске.</summary>
        public  static System.Collections.Generic.List<PlayerTrack> Load()
        {
            var list = new List<PlayerTrack>();
            // Paths missing on disk are skipped but stay in settings.
            foreach (var p in CustomPaths)
                if (System.IO.File.Exists(p))
                    list.Add(new PlayerTrack { Title = System.IO.Path.GetFileNameWithoutExtension(p),
                        Artist = Lang.T("Мои треки", "My tracks"), Path = p, Builtin = -1 });
            return list;
        }
    }
}
