using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PeldeVo.Core
{
    /// <summary>
    /// Launcher self-update. The signed launcher binary and its detached signature are
    /// staged beside the live executable (.new / .new.sig). They are checked for size,
    /// SHA-256 and LauncherSelfCheck against the manifest's launcher entry, and only
    /// then swapped in. The previous binary is kept as .old until <see cref="CleanupAfterSwap"/>.
    ///
    ///  Two swap paths are offered:
    ///   (a) <see cref="LauncherSelfUpdater.ApplyInProcessAtomicSwap"/> - in-process,
    ///       uses File.Move and rolls back if a rename fails.
    ///   (b) <see cref="LauncherSelfUpdater.WriteSwapBatchScript"/> +
    ///       <see cref="LauncherSelfUpdater.ExecuteBatchSwapHandoff"/> - runs a cmd.exe
    ///       script that does the same renames, with rollback exit codes, and can
    ///       relaunch the launcher.
    /// </summary>
    public sealed class LauncherSelfUpdater
    {
        private readonly string currentExePath;
        private readonly SelfUpdateOptions options;
        private UpdateLauncherEntry armedEntry;

        public LauncherSelfUpdater(string currentExePath, SelfUpdateOptions options = null)
        {
            if (string.IsNullOrWhiteSpace(currentExePath)) throw new ArgumentException("currentExePath is required", "currentExePath");
            // Normalized once so the link checks, File.Move and the batch script all see the same
            // absolute paths.
            this.currentExePath = Path.GetFullPath(currentExePath);
            this.options = options ?? new SelfUpdateOptions();
        }

        public string CurrentExePath { get { return currentExePath; } }
        public string CurrentSigPath { get { return currentExePath + ".sig"; } }
        public string LauncherDirectory { get { return Path.GetDirectoryName(currentExePath) ?? string.Empty; } }
        /// <summary>
        /// Example: C:\Games\Launcher.exe gives Launcher.new.exe, Launcher.new.exe.sig and
        /// Launcher.old.exe. A path with no extension gets ".exe" added.
        /// </summary>
        public string StagedExePath { get { return BuildSiblingExePath(currentExePath, ".new"); } }
        public string StagedSigPath { get { return StagedExePath + ".sig"; } }
        public string BackupExePath { get { return BuildSiblingExePath(currentExePath, ".old"); } }
        public string BackupSigPath { get { return BackupExePath + ".sig"; } }
        /// <summary>
        /// Built without the extension, so Launcher.exe gives Launcher.selfupdate.bat.
        /// </summary>
        public string SwapBatchScriptPath { get { return BuildSiblingPath(currentExePath, ".selfupdate.bat"); } }

        /// <summary>
        /// Compare against the manifest's launcher entry. Returns NeedsUpdate=true unless
        /// the offered version is older or the installed launcher already matches the
        /// offered SHA-256 and passes SelfCheck with its signature.
        /// </summary>
        public SelfUpdateCheckResult Inspect(UpdateManifest manifest)
        {
            if (manifest == null) throw new ArgumentNullException("manifest");
            // Refuses to hash or inspect the live binary through a link.
            SafePath.NoLinks(currentExePath);
            SelfUpdateCheckResult result = new SelfUpdateCheckResult();
            result.CurrentExePath = currentExePath;

            if (File.Exists(currentExePath))
            {
                result.CurrentSha256 = FenvotixHash.FileHex(currentExePath);
                // CurrentVersion is only set when the binary exists. The missing-file branch below
                // reports NeedsUpdate with a null current version.
                result.CurrentVersion = ResolveInstalledVersion(currentExePath, options.CurrentVersionOverride);
            }

            UpdateLauncherEntry entry = manifest.Launcher;
            if (entry == null)
            {
                result.NeedsUpdate = false;
                result.Reason = "manifest contains no launcher entry";
                return result;
            }

            result.OfferedVersion = entry.Version;
            result.OfferedSha256 = entry.Sha256;
            result.OfferedSize = entry.Size;
            result.OfferedUrl = manifest.LauncherUrl();

            if (!File.Exists(currentExePath))
            {
                result.NeedsUpdate = true;
                result.Reason = "local launcher binary is missing";
                return result;
            }

            // Only a strictly older, parsable offered version is refused. An equal version still
            // falls through to the hash and signature checks.
            if (IsOfferedVersionOlder(result.CurrentVersion, entry.Version))
            {
                result.NeedsUpdate = false;
                result.Reason = string.Format(CultureInfo.InvariantCulture,
                    "offered version {0} is older than installed {1}; downgrade refused", entry.Version, result.CurrentVersion);
                return result;
            }

            // Hex hashes are compared ignoring case, so a manifest and a local hash that differ
            // only in letter case still match.
            if (string.Equals(result.CurrentSha256, entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // SHA matches, but if there is no .sig yet we still want to download a
                // pristine signed copy.
                if (File.Exists(CurrentSigPath))
                {
                    SelfCheckResult installedCheck = LauncherSelfCheck.Inspect(currentExePath, new SelfCheckOptions
                    {
                        Domain = RsaKeyDomain.Update,
                        SignaturePath = CurrentSigPath,
                        ExpectedSha256 = entry.Sha256,
                        RequireAuthenticode = options.RequireAuthenticode
                    });
                    if (installedCheck.Passed)
                    {
                        result.NeedsUpdate = false;
                        result.Reason = "installed launcher already matches offered SHA-256 and passes SelfCheck";
                        return result;
                    }
                }
                // Fall through - SHA matches but other checks fail; re-fetch a signed copy.
            }

            // Reached when the hash differs, or when the hash matches but there is no .sig or the
            // installed pair fails SelfCheck.
            result.NeedsUpdate = true;
            result.Reason = string.Format(CultureInfo.InvariantCulture,
                "newer signed launcher available ({0} -> {1})", result.CurrentVersion ?? "unknown", entry.Version ?? "unknown");
            return result;
        }

        /// <summary>
        /// Download .exe + .exe.sig with a size cap pinned from the manifest, then persist
        /// .new + .new.sig on disk and verify them.
        /// </summary>
        public async Task<SelfUpdateStageReport> StageAndVerifyAsync(
            UpdateManifest manifest, SecureHttpClient http, CancellationToken cancellationToken)
        {
            if (manifest == null) throw new ArgumentNullException("manifest");
            if (http == null) throw new ArgumentNullException("http");
            if (manifest.Launcher == null) throw new SelfUpdateException("manifest does not contain a launcher entry");
            UpdateLauncherEntry offered = manifest.Launcher;
            string exeUrl = manifest.LauncherUrl();
            // Checked before any filesystem work, so a non-HTTPS URL leaves nothing staged.
            SecureHttpClient.RequireHttps(exeUrl);
            EnsureNoReparsePointsOnSwapPaths();
            Directory.CreateDirectory(LauncherDirectory);

            // The cap is the manifest size plus 64 KiB of slack. For Size 1,000,000 the cap is
            // 1,065,536 bytes. checked throws OverflowException rather than producing a negative
            // cap. The exact size is enforced later in VerifyStagedUpdate.
            long cap = checked(offered.Size + 64L * 1024L);
            SignedDocument signed;
            try
            {
                signed = await http.GetSignedAsync(exeUrl, RsaKeyDomain.Update, cap, null, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception downloadEx) when (!(downloadEx is OperationCanceledException))
            {
                // Cancellation propagates unwrapped and skips this cleanup. Any other failure
                // wipes the staged pair before being rethrown as SelfUpdateException.
                CleanStagedFiles();
                throw new SelfUpdateException("failed to download signed launcher update: " + downloadEx.Message, downloadEx);
            }

            return StageBytesAndVerify(offered, signed.Data, signed.Signature);
        }

        /// <summary>
        /// Test-friendly entry: persist already-downloaded bytes as the staged pair and
        /// run verification. Production callers should use StageAndVerifyAsync.
        /// </summary>
        public SelfUpdateStageReport StageBytesAndVerify(UpdateLauncherEntry offered, byte[] exeBytes, byte[] sigBytes)
        {
            if (offered == null) throw new ArgumentNullException("offered");
            if (exeBytes == null) throw new ArgumentNullException("exeBytes");
            if (sigBytes == null) throw new ArgumentNullException("sigBytes");
            EnsureNoReparsePointsOnSwapPaths();
            Directory.CreateDirectory(LauncherDirectory);

            // Each file goes through a temp file and a rename, so neither is seen half-written.
            // Verification only runs once both are in place.
            WriteAtomic(StagedExePath, exeBytes);
            WriteAtomic(StagedSigPath, sigBytes);
            return VerifyStagedUpdate(offered);
        }

        /// <summary>
        /// Run the verification (size + SHA-256 + LauncherSelfCheck with the detached
        /// signature) against the staged binary that <see cref="StageBytesAndVerify"/> wrote to disk.
        /// </summary>
        public SelfUpdateStageReport VerifyStagedUpdate(UpdateLauncherEntry offered)
        {
            if (offered == null) throw new ArgumentNullException("offered");
            try
            {
                EnsureNoReparsePointsOnSwapPaths();
                if (!File.Exists(StagedExePath)) throw new SelfUpdateException("staged executable not found: " + StagedExePath);
                if (!File.Exists(StagedSigPath)) throw new SelfUpdateException("staged detached signature not found: " + StagedSigPath);

                FileInfo info = new FileInfo(StagedExePath);
                // Size is compared first because it is cheap and rejects a truncated or padded
                // download before hashing.
                if (info.Length != offered.Size)
                {
                    throw new SelfUpdateException(string.Format(
                        CultureInfo.InvariantCulture,
                        "staged launcher size mismatch: expected {0} bytes, got {1} bytes",
                        offered.Size, info.Length));
                }

                // Hashes the file on disk rather than the downloaded buffer, so the check covers
                // exactly what will be renamed into place.
                string actualSha = FenvotixHash.FileHex(StagedExePath);
                if (!string.Equals(actualSha, offered.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new SelfUpdateException(string.Format(
                        CultureInfo.InvariantCulture,
                        "staged launcher SHA-256 mismatch: expected {0}, got {1}",
                        offered.Sha256, actualSha));
                }

                // Strictest binding: detached signature + Authenticode + infector marker.
                SelfCheckResult strict = LauncherSelfCheck.Inspect(StagedExePath, new SelfCheckOptions
                {
                    Domain = RsaKeyDomain.Update,
                    SignaturePath = StagedSigPath,
                    ExpectedSha256 = offered.Sha256,
                    CheckInfectorMarker = true,
                    RequireAuthenticode = options.RequireAuthenticode
                });
                if (!strict.Passed)
                {
                    throw new SelfUpdateException("staged launcher failed LauncherSelfCheck: " + strict.FailureReason);
                }

                // Only a fully verified entry arms the swap methods. Every failure path below
                // clears it again.
                armedEntry = offered;
                return new SelfUpdateStageReport
                {
                    StagedExePath = StagedExePath,
                    StagedSigPath = StagedSigPath,
                    Size = info.Length,
                    Sha256 = actualSha,
                    Version = offered.Version,
                    SelfCheck = strict
                };
            }
            catch (Exception)
            {
                // Abort and wipe stage if verification fails - the working directory must
                // not retain a half-verified candidate binary across attempts.
                armedEntry = null;
                CleanStagedFiles();
                throw;
            }
        }

        /// <summary>
        /// Writes the handoff batch script that performs the disk swap and, if configured,
        /// relaunches the new launcher.
        /// </summary>
        public string WriteSwapBatchScript(string restartArguments = null, int? waitForPid = null)
        {
            EnsureNoReparsePointsOnSwapPaths();
            StringBuilder script = new StringBuilder();
            script.AppendLine("@echo off");
            // cmd reads a script in the console's code page; from here on it reads UTF-8, so a
            // launcher folder with non-ASCII characters keeps its paths.
            script.AppendLine("chcp 65001 >NUL");
            script.AppendLine("setlocal EnableExtensions");
            script.AppendLine("rem PeldeVo 2.0 atomic self-update handoff script");
            // EscapeBatchValue strips quotes and doubles percent signs. This keeps each path
            // inside its set "NAME=value" and stops cmd from expanding it.
            script.AppendLine("set \"LIVE_EXE=" + EscapeBatchValue(currentExePath) + "\"");
            script.AppendLine("set \"LIVE_SIG=" + EscapeBatchValue(CurrentSigPath) + "\"");
            script.AppendLine("set \"NEW_EXE=" + EscapeBatchValue(StagedExePath) + "\"");
            script.AppendLine("set \"NEW_SIG=" + EscapeBatchValue(StagedSigPath) + "\"");
            script.AppendLine("set \"OLD_EXE=" + EscapeBatchValue(BackupExePath) + "\"");
            script.AppendLine("set \"OLD_SIG=" + EscapeBatchValue(BackupSigPath) + "\"");

            // The PID wait is skipped for zero, negative or absent values.
            if (waitForPid.HasValue && waitForPid.Value > 0)
            {
                string pid = waitForPid.Value.ToString(CultureInfo.InvariantCulture);
                // Up to 40 polls waiting for the parent launcher to release its handles.
                script.AppendLine("for /L %%I in (1,1,40) do (");
                // find sets errorlevel 1 once tasklist no longer lists the PID, which ends the
                // wait early.
                script.AppendLine("  tasklist /FI \"PID eq " + pid + "\" 2>NUL | find /I \"" + pid + "\" >NUL");
                script.AppendLine("  if errorlevel 1 goto :pid_gone");
                // Two pings pause about one second, so the wait is bounded at roughly 40 seconds.
                // After that the swap runs anyway.
                script.AppendLine("  ping -n 2 127.0.0.1 >NUL");
                script.AppendLine(")");
                script.AppendLine(":pid_gone");
            }

            // Exit code 2: the staged pair is missing and nothing has been moved.
            script.AppendLine("if not exist \"%NEW_EXE%\" exit /b 2");
            script.AppendLine("if not exist \"%NEW_SIG%\" exit /b 2");
            // Clears the previous backup so that the .old pair holds the binary that was live for
            // this run.
            script.AppendLine("if exist \"%OLD_EXE%\" del /f /q \"%OLD_EXE%\"");
            script.AppendLine("if exist \"%OLD_SIG%\" del /f /q \"%OLD_SIG%\"");
            script.AppendLine("if exist \"%LIVE_EXE%\" (");
            script.AppendLine("  move /y \"%LIVE_EXE%\" \"%OLD_EXE%\" >NUL");
            // Exit code 3: the live exe could not be moved aside, and the live pair is still in
            // place.
            script.AppendLine("  if errorlevel 1 exit /b 3");
            script.AppendLine(")");
            // The signature move has no error branch, so a live launcher without a .sig still
            // proceeds.
            script.AppendLine("if exist \"%LIVE_SIG%\" (");
            script.AppendLine("  move /y \"%LIVE_SIG%\" \"%OLD_SIG%\" >NUL");
            script.AppendLine(")");
            script.AppendLine("move /y \"%NEW_EXE%\" \"%LIVE_EXE%\" >NUL");
            // Exit code 4: the new exe could not be moved in, and the backup pair is restored.
            script.AppendLine("if errorlevel 1 (");
            script.AppendLine("  if exist \"%OLD_EXE%\" move /y \"%OLD_EXE%\" \"%LIVE_EXE%\" >NUL");
            script.AppendLine("  if exist \"%OLD_SIG%\" move /y \"%OLD_SIG%\" \"%LIVE_SIG%\" >NUL");
            script.AppendLine("  exit /b 4");
            script.AppendLine(")");
            script.AppendLine("move /y \"%NEW_SIG%\" \"%LIVE_SIG%\" >NUL");
            // Exit code 5: the exe is in place but the signature is not. The old pair is moved
            // back over the live paths.
            script.AppendLine("if errorlevel 1 (");
            script.AppendLine("  if exist \"%OLD_EXE%\" move /y \"%OLD_EXE%\" \"%LIVE_EXE%\" >NUL");
            script.AppendLine("  if exist \"%OLD_SIG%\" move /y \"%OLD_SIG%\" \"%LIVE_SIG%\" >NUL");
            script.AppendLine("  exit /b 5");
            script.AppendLine(")");
            if (options.RelaunchAfterSwap)
            {
                // EscapeBatchArguments drops CR/LF, doubles % and puts a caret before &|<>^
                // outside quotes. This keeps the arguments from starting another command on the
                // start line.
                string args = string.IsNullOrWhiteSpace(restartArguments) ? string.Empty : " " + EscapeBatchArguments(restartArguments);
                script.AppendLine("start \"\" \"%LIVE_EXE%\"" + args);
            }
            script.AppendLine("exit /b 0");

            // Encoded as UTF-8 without a BOM. A BOM in front of "@echo off" would be read by cmd
            // as part of the first command; the chcp line above makes cmd read the rest as UTF-8.
            byte[] scriptBytes = new UTF8Encoding(false).GetBytes(script.ToString());
            WriteAtomic(SwapBatchScriptPath, scriptBytes);
            return SwapBatchScriptPath;
        }

        /// <summary>
        /// Re-verifies the staged update, runs the swap batch script through cmd.exe and
        /// waits for it (bounded by <see cref="SelfUpdateOptions.BatchExecutionTimeout"/>),
        /// then runs LauncherSelfCheck on the installed launcher.
        /// </summary>
        public SelfUpdateSwapReport ExecuteBatchSwapHandoff(string restartArguments = null, bool cleanupBackupOnSuccess = false)
        {
            if (armedEntry == null) throw new SelfUpdateException("cannot execute swap before StageAndVerifyAsync / VerifyStagedUpdate succeeds");
            // Defensive: re-run VerifyStagedUpdate before handing control to the batch
            // script so an attacker that swapped .new between verification and swap
            // cannot ride the rename through.
            VerifyStagedUpdate(armedEntry);

            // No PID is passed because this process waits on the script itself, so the script does
            // not wait on it.
            string batch = WriteSwapBatchScript(restartArguments, null);
            int exitCode = -1;
            using (Process process = Process.Start(new ProcessStartInfo
                   {
                       FileName = "cmd.exe",
                       Arguments = "/d /c \"" + batch + "\"",
                       WorkingDirectory = LauncherDirectory,
                       UseShellExecute = false,
                       CreateNoWindow = true,
                       RedirectStandardOutput = true,
                       RedirectStandardError = true
                   }))
            {
                if (process == null) throw new SelfUpdateException("failed to start cmd.exe for self-update batch handoff");
                // The timeout has a one-second floor. The 30-second default gives 30000 ms.
                int timeoutMs = (int)Math.Max(1000, options.BatchExecutionTimeout.TotalMilliseconds);
                if (!process.WaitForExit(timeoutMs))
                {
                    // Kill failures are ignored because the process may already have exited. The
                    // timeout is reported either way.
                    try { process.Kill(); } catch (Exception) { }
                    throw new SelfUpdateException("self-update batch script timed out after " + timeoutMs.ToString() + " ms");
                }
                exitCode = process.ExitCode;
            }

            // Any nonzero code, including the script's codes 2 to 5, aborts before the post-swap
            // check. For codes 4 and 5 the script has already restored the backup.
            if (exitCode != 0)
            {
                throw new SelfUpdateException("self-update batch handoff failed with exit code " + exitCode.ToString());
            }

            // Checks what actually landed at the live path, with the same strict options used on
            // the staged copy.
            SelfCheckResult postSwap = LauncherSelfCheck.Inspect(currentExePath, new SelfCheckOptions
            {
                Domain = RsaKeyDomain.Update,
                SignaturePath = CurrentSigPath,
                ExpectedSha256 = armedEntry.Sha256,
                CheckInfectorMarker = true,
                RequireAuthenticode = options.RequireAuthenticode
            });

            if (!postSwap.Passed)
            {
                throw new SelfUpdateException("post-swap launcher failed LauncherSelfCheck: " + postSwap.FailureReason);
            }

            bool backupCleanedUp = false;
            if (cleanupBackupOnSuccess)
            {
                CleanupAfterSwap();
                // Reported as cleaned only when both the backup exe and the script are gone.
                backupCleanedUp = !File.Exists(BackupExePath) && !File.Exists(SwapBatchScriptPath);
            }

            return new SelfUpdateSwapReport
            {
                LiveExePath = currentExePath,
                LiveSigPath = CurrentSigPath,
                BackupExePath = BackupExePath,
                BatchScriptPath = batch,
                BatchExitCode = exitCode,
                InstalledVersion = ResolveInstalledVersion(currentExePath, null),
                InstalledSha256 = postSwap.Sha256,
                PostSwapSelfCheck = postSwap,
                CleanedUpBackup = backupCleanedUp
            };
        }

        /// <summary>
        /// In-process swap path: no cmd handoff, no relaunch. The live pair is moved to the
        /// .old backup, the staged pair is moved into place, and a failed rename restores
        /// the backup.
        /// </summary>
        public SelfUpdateSwapReport ApplyInProcessAtomicSwap(bool cleanupBackupOnSuccess = false)
        {
            if (armedEntry == null) throw new SelfUpdateException("cannot execute swap before StageAndVerifyAsync / VerifyStagedUpdate succeeds");
            VerifyStagedUpdate(armedEntry);
            EnsureNoReparsePointsOnSwapPaths();

            // Earlier backups are cleared first, because File.Move below will not overwrite an
            // existing file.
            UpdateWorkspace.DeleteQuietly(BackupExePath);
            UpdateWorkspace.DeleteQuietly(BackupSigPath);
            // The live pair is moved aside before the staged pair is moved in.
            if (File.Exists(currentExePath)) File.Move(currentExePath, BackupExePath);
            if (File.Exists(CurrentSigPath)) File.Move(CurrentSigPath, BackupSigPath);

            try
            {
                File.Move(StagedExePath, currentExePath);
                File.Move(StagedSigPath, CurrentSigPath);
            }
            catch (Exception swapEx)
            {
                // Removes any part of the new pair that already arrived, so the backups can be
                // moved back without overwriting.
                UpdateWorkspace.DeleteQuietly(currentExePath);
                UpdateWorkspace.DeleteQuietly(CurrentSigPath);
                if (File.Exists(BackupExePath)) File.Move(BackupExePath, currentExePath);
                if (File.Exists(BackupSigPath)) File.Move(BackupSigPath, CurrentSigPath);
                throw new SelfUpdateException("atomic swap failed and was rolled back: " + swapEx.Message, swapEx);
            }

            SelfCheckResult postSwap = LauncherSelfCheck.SelfCheck(currentExePath, new SelfCheckOptions
            {
                Domain = RsaKeyDomain.Update,
                SignaturePath = CurrentSigPath,
                ExpectedSha256 = armedEntry.Sha256,
                CheckInfectorMarker = true,
                RequireAuthenticode = options.RequireAuthenticode
            });

            bool cleaned = false;
            if (cleanupBackupOnSuccess)
            {
                CleanupAfterSwap();
                cleaned = !File.Exists(BackupExePath);
            }

            return new SelfUpdateSwapReport
            {
                LiveExePath = currentExePath,
                LiveSigPath = CurrentSigPath,
                BackupExePath = BackupExePath,
                BatchScriptPath = null,
                BatchExitCode = 0,
                InstalledVersion = ResolveInstalledVersion(currentExePath, null),
                InstalledSha256 = postSwap.Sha256,
                PostSwapSelfCheck = postSwap,
                CleanedUpBackup = cleaned
            };
        }

        /// <summary>Wipes the staged .new / .new.sig pair after an aborted update.</summary>
        public void CleanStagedFiles()
        {
            UpdateWorkspace.DeleteQuietly(StagedExePath);
            UpdateWorkspace.DeleteQuietly(StagedSigPath);
        }

        /// <summary>
        /// Removes the .old + .sig backups and the swap script left behind after a successful
        /// swap so the launcher directory does not accumulate stale binaries on subsequent updates.
        /// </summary>
        public void CleanupAfterSwap()
        {
            UpdateWorkspace.DeleteQuietly(BackupExePath);
            UpdateWorkspace.DeleteQuietly(BackupSigPath);
            UpdateWorkspace.DeleteQuietly(SwapBatchScriptPath);
        }

        private void EnsureNoReparsePointsOnSwapPaths()
        {
            // Covers every path the swap reads, writes, renames or hands to cmd.
            SafePath.NoLinks(currentExePath);
            SafePath.NoLinks(CurrentSigPath);
            SafePath.NoLinks(StagedExePath);
            SafePath.NoLinks(StagedSigPath);
            SafePath.NoLinks(BackupExePath);
            SafePath.NoLinks(BackupSigPath);
            SafePath.NoLinks(SwapBatchScriptPath);
        }

        private static string BuildSiblingExePath(string exePath, string tag)
        {
            string dir = Path.GetDirectoryName(exePath) ?? string.Empty;
            string bare = Path.GetFileNameWithoutExtension(exePath);
            string ext = Path.GetExtension(exePath);
            if (string.IsNullOrEmpty(ext)) ext = ".exe";
            return Path.Combine(dir, bare + tag + ext);
        }

        private static string BuildSiblingPath(string exePath, string suffix)
        {
            string dir = Path.GetDirectoryName(exePath) ?? string.Empty;
            string bare = Path.GetFileNameWithoutExtension(exePath);
            return Path.Combine(dir, bare + suffix);
        }

        private static string ResolveInstalledVersion(string exePath, string overrideVersion)
        {
            if (!string.IsNullOrWhiteSpace(overrideVersion)) return overrideVersion;
            try
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(exePath);
                if (!string.IsNullOrWhiteSpace(info.FileVersion)) return info.FileVersion;
            }
            catch (Exception) { }
            return "0.0.0.0";
        }

        private static bool IsOfferedVersionOlder(string currentVersion, string offeredVersion)
        {
            // Missing or unparsable versions count as not older, so a bad version string never
            // blocks an update.
            if (string.IsNullOrWhiteSpace(currentVersion) || string.IsNullOrWhiteSpace(offeredVersion)) return false;
            Version cur, off;
            return Version.TryParse(currentVersion, out cur) && Version.TryParse(offeredVersion, out off) && off < cur;
        }

        /// <summary>
        /// Writes a temp file, then rename onto <paramref name="destinationPath"/>. The
        /// rename is the only step that exposes the new file, so observers either see the
        /// old content or the fully-written content - never a partial write.
        /// </summary>
        internal static void WriteAtomic(string destinationPath, byte[] data)
        {
            // The unique temp name sits beside the destination. It stays on the same volume for
            // the rename and does not collide with a parallel write.
            string tempPath = destinationPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // CreateNew fails instead of reusing an existing file. FileShare.None keeps other
                // writers out while the data is written.
                using (FileStream stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024))
                {
                    stream.Write(data, 0, data.Length);
                    // Flush(true) pushes the data to disk before the rename exposes it.
                    stream.Flush(true);
                }
                UpdateWorkspace.AtomicSwap(tempPath, destinationPath);
            }
            finally
            {
                // On failure this removes the partial temp file.
                UpdateWorkspace.DeleteQuietly(tempPath);
            }
        }

        private static string EscapeBatchValue(string value)
        {
            if (value == null) return string.Empty;
            return value.Replace("\"", string.Empty).Replace("%", "%%");
        }

        private static string EscapeBatchArguments(string value)
        {
            StringBuilder escaped = new StringBuilder();
            bool inQuotes = false;
            foreach (char c in value)
            {
                if (c == '\r' || c == '\n') continue;
                // A quote toggles the quoted state and is kept. Inside quotes the special
                // characters are left as they are.
                if (c == '"') inQuotes = !inQuotes;
                else if (c == '%') { escaped.Append("%%"); continue; }
                else if (!inQuotes && "&|<>^".IndexOf(c) >= 0) escaped.Append('^');
                escaped.Append(c);
            }
            return escaped.ToString();
        }
    }
}
