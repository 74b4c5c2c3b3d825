using System;
using System.Globalization;
using System.IO;

namespace PeldeVo.Core
{
    /// <summary>
    /// Configuration for the launcher self-update / atomic swap pipeline.
    /// </summary>
    public sealed class SelfUpdateOptions
    {
        /// <summary>
        /// Copied into every SelfCheckOptions that LauncherSelfUpdater builds, for the installed,
        /// staged and post-swap checks.
        /// </summary>
        public bool RequireAuthenticode;
        /// <summary>
        /// ExecuteBatchSwapHandoff waits this long for cmd.exe and raises anything under 1000 ms to
        /// 1000 ms, then kills the process and throws on timeout.
        /// </summary>
        public TimeSpan BatchExecutionTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// When not blank, ResolveInstalledVersion returns this value in place of the file's
        /// version resource during Inspect.
        /// </summary>
        public string CurrentVersionOverride;
        /// <summary>
        /// When true, the swap script ends by starting the live executable with the escaped restart
        /// arguments.
        /// </summary>
        public bool RelaunchAfterSwap;
    }

    /// <summary>Result of the read-only check that compares the local launcher with the manifest.</summary>
    public sealed class SelfUpdateCheckResult
    {
        public string CurrentExePath;
        public string CurrentVersion;
        public string CurrentSha256;
        public string OfferedVersion;
        public string OfferedSha256;
        public long OfferedSize;
        public string OfferedUrl;
        /// <summary>
        /// Inspect sets this to false when the manifest has no launcher entry, the offer is older,
        /// or the hash and signature check already pass; otherwise it is true.
        /// </summary>
        public bool NeedsUpdate;
        public string Reason;

        public string Summary
        {
            get
            {
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "needsUpdate={0} currentVer={1} offeredVer={2} currentSha={3} offeredSha={4} reason=\"{5}\"",
                    NeedsUpdate ? "yes" : "no",
                    CurrentVersion ?? "<none>",
                    OfferedVersion ?? "<none>",
                    ShortSha(CurrentSha256),
                    ShortSha(OfferedSha256),
                    Reason ?? string.Empty);
            }
        }

        /// <summary>
        /// Keeps at most 16 characters and appends "...", so a 64-character hash prints 16
        /// characters plus "..." and a 10-character string prints whole plus "...".
        /// </summary>
        private static string ShortSha(string sha)
        {
            if (string.IsNullOrEmpty(sha)) return "<none>";
            return sha.Substring(0, Math.Min(16, sha.Length)) + "...";
        }
    }

    /// <summary>Staged-but-not-yet-installed launcher update.</summary>
    public sealed class SelfUpdateStageReport
    {
        public string StagedExePath;
        public string StagedSigPath;
        public long Size;
        public string Sha256;
        public string Version;
        public SelfCheckResult SelfCheck;

        public string Summary
        {
            get
            {
                // A null SelfCheck prints FAIL, the same as a check that did not pass.
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "stagedExe={0} stagedSig={1} size={2} ver={3} sha256={4}... selfCheck={5}",
                    Path.GetFileName(StagedExePath),
                    Path.GetFileName(StagedSigPath),
                    Size,
                    Version ?? "<none>",
                    Sha256 == null ? "<none>" : Sha256.Substring(0, Math.Min(16, Sha256.Length)),
                    SelfCheck != null && SelfCheck.Passed ? "PASS" : "FAIL");
            }
        }
    }

    /// <summary>Result of running the atomic swap (batch-script or in-process rename path).</summary>
    public sealed class SelfUpdateSwapReport
    {
        public string LiveExePath;
        public string LiveSigPath;
        public string BackupExePath;
        public string BatchScriptPath;
        /// <summary>
        /// The in-process swap path reports 0 because no script runs.
        /// </summary>
        public int BatchExitCode;
        public string InstalledVersion;
        public string InstalledSha256;
        public SelfCheckResult PostSwapSelfCheck;
        /// <summary>
        /// Set only when cleanup was requested; the batch path also needs the swap script to be
        /// gone, while the in-process path checks only the backup executable.
        /// </summary>
        public bool CleanedUpBackup;

        public string Summary
        {
            get
            {
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "liveExe={0} ver={1} sha256={2}... batchExit={3} postSwapSelfCheck={4} backupCleaned={5}",
                    Path.GetFileName(LiveExePath),
                    InstalledVersion ?? "<none>",
                    InstalledSha256 == null ? "<none>" : InstalledSha256.Substring(0, Math.Min(16, InstalledSha256.Length)),
                    BatchExitCode,
                    PostSwapSelfCheck != null && PostSwapSelfCheck.Passed ? "PASS" : "FAIL",
                    CleanedUpBackup ? "yes" : "no");
            }
        }
    }
}
