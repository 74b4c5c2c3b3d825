/*
 * Before a launch, the game folder is refused if the top level of the root or its system folder
 * holds a DLL named on the proxy list, or if system\Game.exe cannot be found. Otherwise
 * scripts/client.files is read with its .sig, the FileList signature is checked over those exact
 * bytes, the list is parsed, and each launch-class record's size and SHA-256 are compared with
 * disk. Computed hashes go into one process-wide cache keyed by full path. A cached hash is reused
 * only while the file's size and last-write ticks are unchanged and it equals the list's hash.
 * Invalidate drops the entries for one root, or all of them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace PeldeVo.Core
{
    /// <summary>
    /// Per-file integrity gate run before the game is started. Known proxy DLL names in the client
    /// folder or its system folder are refused. The signed scripts/client.files list is verified against
    /// its signature, and every launch-class record in it must match its pinned size and SHA-256.
    ///
    /// A positive result is cached per file by Size + LastWriteTimeUtc.Ticks + SHA-256, so repeat
    /// launches do not rehash unchanged files.
    /// <para>文件完整性保障</para>
    /// </summary>
    public static class ClientProtection
    {
        /// <summary>
        /// Names are compared ignoring case, so "D3D9.DLL" matches too.
        /// </summary>
        public static readonly HashSet<string> DefaultForbiddenProxyDlls = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "d3d9.dll", "ddraw.dll", "winmm.dll", "version.dll",
            "dinput8.dll", "dinput.dll", "dxgi.dll",
            "dsound.dll", "msacm32.dll", "imm32.dll",
            "ws2_32.dll", "dbghelp.dll", "wldap32.dll"
        };

        /// <summary>
        /// The check reads this set. It is filled from the defaults when the type initializes, so
        /// adding to or removing from it leaves DefaultForbiddenProxyDlls unchanged.
        /// </summary>
        public static HashSet<string> ForbiddenProxyDlls { get; } =
            new HashSet<string>(DefaultForbiddenProxyDlls, StringComparer.OrdinalIgnoreCase);

        // Positive verification cache: path -> (Size, LastWriteTimeUtc.Ticks, Sha256). A hit skips the full-file SHA-256 re-read
        // on repeat launches; cleared by Invalidate.
        private static readonly ConcurrentDictionary<string, Tuple<long, long, string>> VerifiedCache =
            new ConcurrentDictionary<string, Tuple<long, long, string>>(StringComparer.OrdinalIgnoreCase);

        public static void Invalidate(string clientRoot = null)
        {
            // A null or empty root clears every cached result.
            if (string.IsNullOrEmpty(clientRoot)) { VerifiedCache.Clear(); return; }
            string root = Path.GetFullPath(clientRoot);
            // ConcurrentDictionary.Keys returns a snapshot, so removing entries inside the loop is
            // allowed.
            foreach (string path in VerifiedCache.Keys)
            {
                // Keys are the full paths that VerifyForLaunch resolved, so they are matched
                // against the full root, ignoring case.
                if (path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    Tuple<long, long, string> dummy;
                    VerifiedCache.TryRemove(path, out dummy);
                }
            }
        }

        public static void CheckForbiddenProxyDlls(string clientRoot)
        {
            // A missing root is not reported here; VerifyForLaunch checks that the folder exists
            // before calling this.
            if (string.IsNullOrEmpty(clientRoot) || !Directory.Exists(clientRoot)) return;
            string[] dirs = new[]
            {
                Path.Combine(clientRoot, "system"),
                clientRoot
            };
            foreach (string dir in dirs)
            {
                if (!Directory.Exists(dir)) continue;
                // Only the top level of each folder is searched, and a file matches by its name
                // alone.
                foreach (string file in Directory.GetFiles(dir, "*.dll", SearchOption.TopDirectoryOnly))
                {
                    string name = Path.GetFileName(file);
                    if (ForbiddenProxyDlls.Contains(name))
                        throw new ProxyDllDetectedException(file, name);
                }
            }
        }

        public static void VerifyForLaunch(string clientRoot, bool forceRehash = false)
        {
            if (string.IsNullOrEmpty(clientRoot)) throw new ArgumentNullException("clientRoot");
            string root = Path.GetFullPath(clientRoot);
            if (!Directory.Exists(root)) throw new DirectoryNotFoundException("找不到遊戲目錄：" + root);

            CheckForbiddenProxyDlls(root);

            string game = Path.Combine(root, @"system\Game.exe");
            // When File.Exists misses, the system folder's .exe files are searched for a name
            // equal to Game.exe, ignoring case. The launch fails only if none matches.
            if (!File.Exists(game))
            {
                string[] sysFiles = Directory.Exists(Path.Combine(root, "system")) ? Directory.GetFiles(Path.Combine(root, "system"), "*.exe") : new string[0];
                bool found = false;
                foreach (string f in sysFiles)
                {
                    if (string.Equals(Path.GetFileName(f), "Game.exe", StringComparison.OrdinalIgnoreCase)) { found = true; break; }
                }
                if (!found) throw new FileNotFoundException("找不到遊戲主程式：" + game);
            }

            string listPath = Path.Combine(root, @"scripts\client.files");
            string sigPath = listPath + ".sig";
            if (!File.Exists(listPath)) throw new ClientIntegrityException("scripts/client.files", "找不到 client.files");
            if (!File.Exists(sigPath)) throw new ClientIntegrityException("scripts/client.files.sig", "找不到 client.files.sig 簽章");

            ClientFilesManifest list;
            byte[] data;
            byte[] sig;
            try { data = File.ReadAllBytes(listPath); sig = File.ReadAllBytes(sigPath); }
            catch (Exception ex) { throw new ClientIntegrityException("scripts/client.files", "讀取失敗: " + ex.Message); }

            // The bytes checked here are the same bytes parsed below. Parse does no verification,
            // so it must run after this step.
            try { SignatureVerifier.VerifyDetached(data, sig, RsaKeyDomain.FileList); }
            catch (Exception ex) { throw new ClientIntegrityException("scripts/client.files", "數位簽章驗證失敗 (FileList RSA-3072): " + ex.Message); }

            try { list = ClientFilesManifest.Parse(data); }
            catch (Exception ex) { throw new ClientIntegrityException("scripts/client.files", "清單內容解析失敗: " + ex.Message); }

            foreach (ClientFileEntry entry in list.Entries)
            {
                // Only launch-class records are checked; asset-class records are skipped.
                if (entry.Class != ClientFileClass.Launch) continue;

                string file = SafePath.Resolve(root, entry.Path);
                if (!File.Exists(file)) throw new ClientIntegrityException(entry.Path, "缺少關鍵遊戲檔案");

                FileInfo fi = new FileInfo(file);
                // Size is compared first, so a file of the wrong length fails without being read.
                if (fi.Length != entry.Size) throw new ClientIntegrityException(entry.Path, "檔案大小不符 (預期: " + entry.Size + ", 實際: " + fi.Length + ")");

                string hex = null;
                Tuple<long, long, string> cached;
                // A cached hash is reused only if the length and last-write ticks are unchanged
                // and the stored hash equals the list's. For example, after a file is rewritten
                // its ticks differ, so it is hashed again. forceRehash skips the cache.
                if (!forceRehash && VerifiedCache.TryGetValue(file, out cached) &&
                    cached.Item1 == fi.Length &&
                    cached.Item2 == fi.LastWriteTimeUtc.Ticks &&
                    string.Equals(cached.Item3, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    hex = cached.Item3;
                }
                if (hex == null)
                {
                    hex = FenvotixHash.FileHex(file);
                    // The hash is cached before the comparison, so a wrong hash is stored too. It
                    // can never count as a hit above, because the stored hash must equal the
                    // expected one.
                    VerifiedCache[file] = Tuple.Create(fi.Length, fi.LastWriteTimeUtc.Ticks, hex);
                }
                // The comparison ignores case, so upper-case hex in the list still matches.
                if (!string.Equals(hex, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new ClientIntegrityException(entry.Path, "雜湊校驗碼不符 (預期: " + entry.Sha256 + ", 實際: " + hex + ")");
            }
        }
    }
}
