using System;
using System.IO;

namespace PeldeVo.Core
{
    /// <summary>
    /// Relative paths taken from signed lists, manifests and archives. The canonical form uses '/'
    /// separators; a rooted path, a drive or ':', a '..', '.' or empty segment and any control
    /// character are refused with ArgumentException, so no such path can leave the client root.
    /// </summary>
    public static class SafePath
    {
        /// <summary>
        /// The canonical relative form of <paramref name="path"/>: '\' becomes '/'. Unsafe paths
        /// throw ArgumentException, exactly as <see cref="Relative"/> does.
        /// </summary>
        public static string Normalize(string path)
        {
            return Relative(path);
        }

        /// <summary>
        /// Validates a relative path and returns its canonical form. "system\Game.exe" gives
        /// "system/Game.exe"; "/a", "C:a", "a/../b", "a//b" and "./a" are refused.
        /// </summary>
        public static string Relative(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("empty relative path", "path");
            string canonical = path.Replace('\\', '/');
            foreach (char c in canonical)
            {
                if (char.IsControl(c)) throw new ArgumentException("control character in path: " + Printable(path), "path");
                // Covers drive letters, alternate data streams and URL schemes alike.
                if (c == ':') throw new ArgumentException("drive or ':' in path: " + Printable(path), "path");
            }
            if (canonical[0] == '/') throw new ArgumentException("rooted path: " + Printable(path), "path");
            foreach (string segment in canonical.Split('/'))
            {
                if (segment.Length == 0 || segment == "." || segment == "..")
                    throw new ArgumentException("empty, '.' or '..' segment in path: " + Printable(path), "path");
            }
            return canonical;
        }

        /// <summary>
        /// The full path of <paramref name="relative"/> under <paramref name="root"/>. The relative
        /// part is validated first, so the result always lies under the root.
        /// </summary>
        public static string Resolve(string root, string relative)
        {
            if (string.IsNullOrEmpty(root)) throw new ArgumentException("empty root", "root");
            string canonical = Relative(relative);
            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return Path.Combine(fullRoot, canonical.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Throws IOException when the path, or any directory above it, is a symbolic link, junction
        /// or other reparse point. Parts that do not exist yet are skipped.
        /// </summary>
        public static void NoLinks(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("empty path", "path");
            string current = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            while (!string.IsNullOrEmpty(current))
            {
                if (File.Exists(current) || Directory.Exists(current))
                {
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("refusing a path through a symbolic link or reparse point: " + current);
                }
                current = Path.GetDirectoryName(current);
            }
        }

        /// <summary>
        /// Keeps control characters out of messages: they show as '?'.
        /// </summary>
        private static string Printable(string path)
        {
            char[] chars = path.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (char.IsControl(chars[i])) chars[i] = '?';
            }
            return new string(chars);
        }
    }
}
