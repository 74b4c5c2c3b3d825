/*
 * Checks the launcher's own executable. It looks for an infector marker file beside it, hashes it,
 * verifies a detached signature file, compares the hash with an optional pinned SHA-256, and
 * queries Authenticode through WinVerifyTrust. Inspect gathers everything into a SelfCheckResult,
 * where a set FailureReason means failure; SelfCheck turns that into a SelfCheckException. The
 * RunningLauncher variants resolve the path through CurrentExePath. Null options fall back to
 * defaults, with the marker check on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PeldeVo.Core
{
    public sealed class SelfCheckOptions
    {
        /// <summary>
        /// When false, an untrusted Authenticode result is still recorded but does not fail the
        /// check.
        /// </summary>
        public bool RequireAuthenticode;
        public RsaKeyDomain Domain;
        /// <summary>
        /// Null or empty means the executable path plus .sig.
        /// </summary>
        public string SignaturePath;
        /// <summary>
        /// Compared case-insensitively with the computed hash; null skips the comparison.
        /// </summary>
        public string ExpectedSha256;
        public bool CheckInfectorMarker = true;
    }

    public sealed class SelfCheckResult
    {
        public string ExePath;
        public long Size;
        public string Sha256;
        public string SignaturePath;
        public bool SignaturePresent;
        public bool SignatureValid;
        public RsaKeyDomain Domain;
        public int AuthenticodeStatus;
        public bool AuthenticodeTrusted;
        public bool InfectorMarkerPresent;
        public string InfectorMarkerPath;
        public string FailureReason;

        /// <summary>
        /// A check passes exactly when no failure reason has been recorded.
        /// </summary>
        public bool Passed { get { return FailureReason == null; } }

        public string Describe()
        {
            // The placeholders are out of numeric order so the marker part reads like
            // infectorMarker=yes PRESENT at followed by the path. The hash shows only its first 16
            // characters, followed by "...".
            return string.Format(
                "exe={0} size={1} sha256={2}{3} sig={4} sigValid={5} domain={6}"
                + " authenticode=0x{7:X8}{8} infectorMarker={11}{9}{10} result={12}",
                ExePath,
                Size,
                Sha256 == null ? "<none>" : Sha256.Substring(0, Math.Min(16, Sha256.Length)),
                Sha256 == null ? string.Empty : "...",
                SignaturePath == null ? "<none>" : Path.GetFileName(SignaturePath),
                SignatureValid ? "yes" : "NO",
                Domain,
                AuthenticodeStatus,
                AuthenticodeTrusted ? " (trusted)" : " (NOT trusted)",
                InfectorMarkerPresent ? " PRESENT" : string.Empty,
                InfectorMarkerPresent && InfectorMarkerPath != null ? " at " + InfectorMarkerPath : string.Empty,
                InfectorMarkerPresent ? "yes" : "no",
                Passed ? "PASS" : "FAIL: " + FailureReason);
        }
    }

    public static class LauncherSelfCheck
    {
        public const int FailureExitCode = 2;

        public const string SignatureSuffix = ".sig";

        public const string InfectorMarkerPrefix = "._cache_";

        public const int TrustENosignature = -2146762496;

        static readonly Guid ActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, IntPtr data);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WinTrustFileInfo
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        struct WinTrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
        }

        public static SelfCheckResult InspectRunningLauncher(SelfCheckOptions options)
        {
            return Inspect(CurrentExePath(), options);
        }

        public static SelfCheckResult Inspect(string exePath, SelfCheckOptions options)
        {
            if (string.IsNullOrEmpty(exePath)) throw new ArgumentNullException("exePath");
            options = options ?? new SelfCheckOptions();
            var result = new SelfCheckResult
            {
                ExePath = Path.GetFullPath(exePath),
                Domain = options.Domain
            };

            string exeDir = Path.GetDirectoryName(result.ExePath) ?? string.Empty;
            string exeName = Path.GetFileName(result.ExePath);
            // The marker is the exe's file name with ._cache_ prefixed, in the same folder, e.g.
            // launcher.exe gives ._cache_launcher.exe. The path stays on the result only when the
            // marker is found and is cleared below otherwise.
            result.InfectorMarkerPath = Path.Combine(exeDir, InfectorMarkerPrefix + exeName);
            // A missing image or a present marker returns at once, leaving the size, hash,
            // signature and Authenticode fields at their defaults.
            if (!File.Exists(result.ExePath))
            {
                result.FailureReason = "launcher image not found";
                return result;
            }

            if (options.CheckInfectorMarker && File.Exists(result.InfectorMarkerPath))
            {
                result.InfectorMarkerPresent = true;
                result.FailureReason = "found '" + InfectorMarkerPrefix + exeName
                    + "' next to the launcher: Synaptics/Xred file-infector marker";
                return result;
            }
            result.InfectorMarkerPath = null;

            FileInfo fi = new FileInfo(result.ExePath);
            result.Size = fi.Length;
            result.Sha256 = FenvotixHash.FileHex(result.ExePath);
            result.SignaturePath = string.IsNullOrEmpty(options.SignaturePath)
                ? result.ExePath + SignatureSuffix
                : Path.GetFullPath(options.SignaturePath);
            result.SignaturePresent = File.Exists(result.SignaturePath);
            // A missing or rejected signature sets the reason but does not return, so the pin and
            // Authenticode steps still run and record their findings.
            if (!result.SignaturePresent)
            {
                result.FailureReason = "no detached self-signature '" + Path.GetFileName(result.SignaturePath) + "'";
            }
            else
            {
                try
                {
                    SignatureVerifier.VerifyFileDetached(result.ExePath, result.SignaturePath, options.Domain, long.MaxValue);
                    result.SignatureValid = true;
                }
                catch (Exception ex)
                {
                    result.FailureReason = "self-signature rejected: " + ex.Message;
                }
            }

            // A pin mismatch is appended to any earlier reason with a semicolon instead of
            // replacing it.
            if (options.ExpectedSha256 != null && result.Sha256 != null &&
                !string.Equals(options.ExpectedSha256, result.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                result.FailureReason = (result.FailureReason == null ? string.Empty : result.FailureReason + "; ")
                    + "sha256 " + result.Sha256 + " does not match the pinned " + options.ExpectedSha256;
            }

            // Authenticode is always queried and stored, but it sets the reason only when required
            // and when nothing failed earlier, so an earlier reason takes precedence.
            result.AuthenticodeStatus = VerifyAuthenticode(result.ExePath);
            result.AuthenticodeTrusted = result.AuthenticodeStatus == 0;
            if (options.RequireAuthenticode && !result.AuthenticodeTrusted && result.FailureReason == null)
            {
                result.FailureReason = "Authenticode verification failed (WinVerifyTrust 0x"
                    + result.AuthenticodeStatus.ToString("X8") + DescribeAuthenticodeStatus(result.AuthenticodeStatus) + ")";
            }
            return result;
        }

        public static SelfCheckResult SelfCheck(string exePath, SelfCheckOptions options)
        {
            // Throws with the same reason text that Inspect recorded; a passing result is returned
            // so callers can log it.
            SelfCheckResult result = Inspect(exePath, options);
            if (!result.Passed) throw new SelfCheckException(result.FailureReason);
            return result;
        }

        public static SelfCheckResult SelfCheckRunningLauncher(SelfCheckOptions options)
        {
            return SelfCheck(CurrentExePath(), options);
        }

        /// <summary>
        /// Returns the raw WinVerifyTrust status: 0 means trusted, and any other value is the error
        /// code, such as TrustENosignature for an unsigned file.
        /// </summary>
        public static int VerifyAuthenticode(string path)
        {
            WinTrustFileInfo fileInfo = new WinTrustFileInfo
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)),
                pcwszFilePath = path,
                hFile = IntPtr.Zero,
                pgKnownSubject = IntPtr.Zero
            };
            // WinVerifyTrust takes pointers, so both structs are copied into unmanaged memory,
            // with the trust data pointing at the file-info block. Both blocks are freed in
            // finally, whatever the call returns.
            IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(fileInfo));
            IntPtr dataPtr = IntPtr.Zero;
            try
            {
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                WinTrustData data = new WinTrustData
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                    dwUIChoice = 2,
                    fdwRevocationChecks = 0,
                    dwUnionChoice = 1,
                    pFile = fileInfoPtr,
                    dwStateAction = 0,
                    dwProvFlags = 16
                };
                dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(data));
                Marshal.StructureToPtr(data, dataPtr, false);
                return WinVerifyTrust(IntPtr.Zero, ActionGenericVerifyV2, dataPtr);
            }
            finally
            {
                if (dataPtr != IntPtr.Zero) Marshal.FreeHGlobal(dataPtr);
                Marshal.FreeHGlobal(fileInfoPtr);
            }
        }

        /// <summary>
        /// Tries the process main module first, then the entry assembly's location, then the
        /// executing assembly's CodeBase converted from a URI to a local path. An exception from
        /// the main-module lookup just moves on to the next source.
        /// </summary>
        public static string CurrentExePath()
        {
            try
            {
                ProcessModule module = Process.GetCurrentProcess().MainModule;
                if (module != null && !string.IsNullOrEmpty(module.FileName)) return module.FileName;
            }
            catch (Exception)
            {
            }
            Assembly entry = Assembly.GetEntryAssembly();
            if (entry != null && !string.IsNullOrEmpty(entry.Location)) return entry.Location;
            return new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
        }

        /// <summary>
        /// Names the WinVerifyTrust result to explain a rejected Authenticode check.
        /// Only the unsigned case is mapped; everything else stays the raw hex, so this is
        /// informational and never changes pass/fail.
        /// </summary>
        private static string DescribeAuthenticodeStatus(int status)
        {
            if (status == TrustENosignature)
                return " = TRUST_E_NOSIGNATURE, the file is not code-signed";
            return string.Empty;
        }
    }
}
