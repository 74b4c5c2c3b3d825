/*
 * Defines the exceptions the launcher throws for the client limit, client-file integrity,
 * handshake timeouts, network rules, self-checks and updates, each keeping its details in
 * read-only properties beside the message. It also adds byte-size helpers for formatting.
 * UpdateException is the base of the integrity and update errors, so a catch of UpdateException
 * also receives ClientIntegrityException and ProxyDllDetectedException.
 */
using System;
using System.Globalization;

namespace PeldeVo.Core
{
    [Serializable]
    public sealed class ClientLimitExceededException : Exception
    {
        public int CurrentCount { get; private set; }
        public int MaxAllowed { get; private set; }
        public string GameExe { get; private set; }
        /// <summary>
        /// The message embeds both counts; gameExe defaults to the same relative path that
        /// GameLauncher.Start uses.
        /// </summary>
        public ClientLimitExceededException(int currentCount, int maxAllowed, string gameExe = @"system\Game.exe")
            : base($"同時開啟遊戲上限：已開 {currentCount} 個遊戲，最多 {maxAllowed} 個，關掉一個才能再開。")
        {
            CurrentCount = currentCount;
            MaxAllowed = maxAllowed;
            GameExe = gameExe;
        }
    }

    [Serializable]
    public class ClientIntegrityException : UpdateException
    {
        public string FilePath { get; private set; }
        public string Detail { get; private set; }
        /// <summary>
        /// The message-only constructors leave FilePath and Detail null; only the path-and-detail
        /// constructor sets them.
        /// </summary>
        public ClientIntegrityException(string message) : base(message) { }
        public ClientIntegrityException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Detail is appended in parentheses only when it is non-empty, so a null detail gives just
        /// the fixed text and the path.
        /// </summary>
        public ClientIntegrityException(string path, string detail)
            : base("遊戲檔案已損毀或被修改，請用登入器修復：" + path +
                   (string.IsNullOrEmpty(detail) ? "" : $" ({detail})"))
        {
            FilePath = path;
            Detail = detail;
        }
    }

    [Serializable]
    public sealed class ProxyDllDetectedException : ClientIntegrityException
    {
        public string ProxyPath { get; private set; }
        public string ProxyDllName { get; private set; }
        /// <summary>
        /// Goes through the message-only base constructor, so FilePath and Detail stay null and the
        /// proxy details live only in this type's own properties.
        /// </summary>
        public ProxyDllDetectedException(string proxyPath, string proxyDllName)
            : base($"偵測到非法的代理注入模組：{proxyDllName} ({proxyPath})")
        {
            ProxyPath = proxyPath;
            ProxyDllName = proxyDllName;
        }
    }

    [Serializable]
    public sealed class LaunchHandshakeException : Exception
    {
        public string Token { get; private set; }
        /// <summary>
        /// Token holds the launch ticket's token from the failed launch and may be null.
        /// </summary>
        public LaunchHandshakeException(string message, string token = null) : base(message) { Token = token; }
    }

    [Serializable]
    public sealed class HttpsRequiredException : Exception
    {
        public string Url { get; private set; }

        public HttpsRequiredException(string url)
            : base("refusing non-HTTPS url: " + Describe(url))
        {
            Url = url;
        }

        public HttpsRequiredException(string url, string detail)
            : base("refusing non-HTTPS url: " + Describe(url) + " (" + detail + ")")
        {
            Url = url;
        }

        /// <summary>
        /// A null or empty URL is shown as &lt;empty&gt;, so the message never ends blank.
        /// </summary>
        static string Describe(string url) { return string.IsNullOrEmpty(url) ? "<empty>" : url; }
    }

    [Serializable]
    public sealed class RedirectForbiddenException : Exception
    {
        public string Url { get; private set; }
        public int StatusCode { get; private set; }
        public string Location { get; private set; }

        /// <summary>
        /// The arrow part is added only when a Location is given, e.g. "refusing 302 redirect for u
        /// -&gt; v".
        /// </summary>
        public RedirectForbiddenException(string url, int statusCode, string location)
            : base("refusing " + statusCode + " redirect for " + url + (string.IsNullOrEmpty(location) ? string.Empty : (" -> " + location)))
        {
            Url = url;
            StatusCode = statusCode;
            Location = location;
        }
    }

    [Serializable]
    public sealed class SelfCheckException : Exception
    {
        public string Reason { get; private set; }

        public SelfCheckException(string reason)
            : base("launcher self-check failed: " + reason)
        {
            Reason = reason;
        }
    }

    [Serializable]
    public class UpdateException : Exception
    {
        public UpdateException(string message) : base(message) { }
        public UpdateException(string message, Exception inner) : base(message, inner) { }
    }

    [Serializable]
    public sealed class PartVerificationException : UpdateException
    {
        public string PartId { get; private set; }

        /// <summary>
        /// PartId is stored apart from the message so callers can tell which part failed without
        /// parsing text.
        /// </summary>
        public PartVerificationException(string partId, string reason)
            : base("part " + partId + " failed verification: " + reason)
        {
            PartId = partId;
        }

    }

    [Serializable]
    public sealed class UpdateManifestException : UpdateException
    {
        public UpdateManifestException(string reason)
            : base("update manifest rejected: " + reason)
        {
        }
    }

    [Serializable]
    public sealed class InsufficientDiskSpaceException : UpdateException
    {
        public string DriveRoot { get; private set; }
        public long RequiredBytes { get; private set; }
        public long AvailableBytes { get; private set; }
        public long SafetyMarginBytes { get; private set; }
        public string Purpose { get; private set; }

        /// <summary>
        /// Clamped at zero, so a surplus of free space never reports a negative shortfall.
        /// </summary>
        public long MissingBytes { get { return Math.Max(0L, RequiredBytes - AvailableBytes); } }

        public InsufficientDiskSpaceException(string driveRoot, long requiredBytes, long availableBytes, long safetyMarginBytes, string purpose)
            : base(Format(driveRoot, requiredBytes, availableBytes, safetyMarginBytes, purpose))
        {
            DriveRoot = driveRoot;
            RequiredBytes = requiredBytes;
            AvailableBytes = availableBytes;
            SafetyMarginBytes = safetyMarginBytes;
            Purpose = purpose;
        }

        /// <summary>
        /// Uses the invariant culture and gives each size both as MB with one decimal and as raw
        /// bytes; for example, 1572864 bytes required shows as 1.5 MB.
        /// </summary>
        static string Format(string driveRoot, long requiredBytes, long availableBytes, long safetyMarginBytes, string purpose)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "not enough disk space on {0} for the {1}: requires {2} MB ({3} bytes = download + extraction staging + {4} MB safety margin)"
                + " but only {5} MB ({6} bytes) is free; free up at least {7} MB and try again",
                driveRoot,
                purpose,
                Mb(requiredBytes),
                requiredBytes,
                Mb(safetyMarginBytes),
                Mb(availableBytes),
                availableBytes,
                Mb(Math.Max(0L, requiredBytes - availableBytes)));
        }

        static string Mb(long bytes)
        {
            // Divides by UpdateSizes.Mb, so MB here means 1024 × 1024 bytes.
            return (bytes / (double)UpdateSizes.Mb).ToString("0.0", CultureInfo.InvariantCulture);
        }
    }

    [Serializable]
    public sealed class SelfUpdateException : UpdateException
    {
        public SelfUpdateException(string reason)
            : base("launcher self-update refused: " + reason)
        {
        }

        public SelfUpdateException(string reason, Exception inner)
            : base("launcher self-update refused: " + reason, inner)
        {
        }
    }

    public static class UpdateSizes
    {
        public const long Kb = 1024L;
        public const long Mb = 1024L * Kb;
        public const long Gb = 1024L * Mb;

        /// <summary>
        /// Picks the largest unit the value reaches, e.g. 1536 gives 1.5 KB and 1023 gives 1023 B.
        /// GB uses two decimals while MB and KB use one, and negative values fall through to bytes.
        /// </summary>
        public static string Human(long bytes)
        {
            if (bytes >= Gb)
            {
                return (bytes / (double)Gb).ToString("0.00", CultureInfo.InvariantCulture) + " GB";
            }
            if (bytes >= Mb)
            {
                return (bytes / (double)Mb).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            }
            if (bytes >= Kb)
            {
                return (bytes / (double)Kb).ToString("0.0", CultureInfo.InvariantCulture) + " KB";
            }
            return bytes.ToString(CultureInfo.InvariantCulture) + " B";
        }

        public static long MegabytesRoundedUp(long bytes)
        {
            if (bytes <= 0L)
            {
                return 0L;
            }

            // Ceiling division: 1 byte gives 1, exactly 1048576 gives 1, and 1048577 gives 2.
            return (bytes + Mb - 1L) / Mb;
        }
    }
}
