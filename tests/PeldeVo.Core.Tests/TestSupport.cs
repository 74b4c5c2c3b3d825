using System;
using System.IO;
using System.Text;

namespace PeldeVo.Core.Tests
{
    /// <summary>A fresh temporary directory, deleted with everything in it on Dispose.</summary>
    internal sealed class TempDir : IDisposable
    {
        public TempDir()
        {
            Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "peldevo-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
        }

        /// <summary>Full path of the directory.</summary>
        public string Root { get; }

        /// <summary>Full path of <paramref name="relative"/> ('/'-separated) under the directory.</summary>
        public string Path(string relative)
        {
            return System.IO.Path.Combine(Root, relative.Replace('/', System.IO.Path.DirectorySeparatorChar));
        }

        /// <summary>Writes UTF-8 text (no BOM) to a relative path, creating its folders; returns the full path.</summary>
        public string Write(string relative, string text)
        {
            return Write(relative, new UTF8Encoding(false).GetBytes(text));
        }

        /// <summary>Writes bytes to a relative path, creating its folders; returns the full path.</summary>
        public string Write(string relative, byte[] bytes)
        {
            string full = Path(relative);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
            File.WriteAllBytes(full, bytes);
            return full;
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); }
            catch (IOException) { }
        }
    }
}
