/*
 * Holds the line configuration used for line selection: global limits, a WebSocket URL, per-line
 * client caps and weights, and a map of endpoints keyed by line ID. LoadAndVerify and
 * ParseAndVerify check an RSA detached signature over the raw bytes before passing the decoded
 * UTF-8 text to FromJson. FromJson fills the instance and adds the built-in line1 when no endpoint
 * was parsed. LoadLaunchLinesJson can then overlay extra host:port entries onto Endpoints.
 * GetPerPcCap and GetWeight supply the fallback values that LineQuota and LinePicker depend on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PeldeVo.Core
{
    /// <summary>
    /// 線路設定マニフェスト (lines.json) と起動リスト (launch_lines.json) の統合管理。
    /// 署名検証 (RSA) を完全に統合し、不正なDLを排除します。
    /// </summary>
    public sealed class LineManifest
    {
        public int Version { get; set; } = 1;
        public string Updated { get; set; } = "";
        public string Comment { get; set; } = "";
        /// <summary>
        /// GetPerPcCap uses this as the cap for any line that has no positive PerPcCaps entry of
        /// its own.
        /// </summary>
        public int MaxClients { get; set; } = ClientLimit.DefaultMaxClients;
        /// <summary>
        /// Tolerance in score points within which LinePicker keeps the sticky line instead of
        /// switching to the best-scoring one; scores start out as milliseconds.
        /// </summary>
        public int MaxExtraMs { get; set; } = 60;
        public string WsUrl { get; set; } = "";
        /// <summary>
        /// Upper bound in bytes (64 KiB) on the lines.json that LoadAndVerify reads and verifies.
        /// </summary>
        public const long MaxManifestBytes = 65536L;

        /// <summary>
        /// All three maps compare keys case-insensitively, so "Line1" and "line1" share one entry,
        /// and a later JSON key that differs only in case overwrites the earlier one.
        /// </summary>
        public Dictionary<string, int> PerPcCaps { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, double> Weights { get; set; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, LineEndpoint> Endpoints { get; set; } = new Dictionary<string, LineEndpoint>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 指定した `lines.json` ファイルと署名ファイルから署名を検証してロードします。
        /// セキュリティ原則: 公式 RSA 公開鍵で署名が検証できない場合は、リストの書き換え攻撃を防ぐため例外を投げます。
        /// </summary>
        public static LineManifest LoadAndVerify(string linesJsonPath, string sigPath)
        {
            if (string.IsNullOrEmpty(linesJsonPath)) throw new ArgumentNullException(nameof(linesJsonPath));
            if (string.IsNullOrEmpty(sigPath)) throw new ArgumentNullException(nameof(sigPath));

            // The file is read once and exactly those bytes are verified before any setting is
            // parsed; a verification failure propagates as an exception and nothing is parsed.
            byte[] jsonBytes = SignatureVerifier.VerifyFileDetached(linesJsonPath, sigPath, RsaKeyDomain.Lines, MaxManifestBytes);
            // Decoding happens only after VerifyFileDetached returns, so the parsed text comes
            // from exactly the bytes that were verified.
            string json = Encoding.UTF8.GetString(jsonBytes);
            return FromJson(json);
        }

        /// <summary>
        /// リモートから受信した lines.json の生バイト列と署名バイト列を、原子的に検証してパースします。
        /// </summary>
        public static LineManifest ParseAndVerify(byte[] jsonBytes, byte[] sigBytes)
        {
            if (jsonBytes == null) throw new ArgumentNullException(nameof(jsonBytes));
            if (sigBytes == null) throw new ArgumentNullException(nameof(sigBytes));

            // Verify against official Lines RSA public key
            SignatureVerifier.VerifyDetached(jsonBytes, sigBytes, RsaKeyDomain.Lines);

            // This line runs only after VerifyDetached has returned, so the bytes are never parsed
            // before that check.
            string json = Encoding.UTF8.GetString(jsonBytes);
            return FromJson(json);
        }

        /// <summary>
        /// 検証済みの JSON オブジェクト文字列をマニフェストに解析します。
        /// 警告: この API は直接の JSON パースを行い、署名チェックは保証しません。
        /// 送信元/保存先が信頼できない場合は、必ず LoadAndVerify または ParseAndVerify を使用すること。
        /// </summary>
        public static LineManifest FromJson(string json)
        {
            var m = new LineManifest();
            // Blank input and input for which Json.ParseObject yields null both produce a manifest
            // that holds only the default line and the default WsUrl.
            if (string.IsNullOrWhiteSpace(json))
            {
                m.AddDefaultProductionLine();
                return m;
            }

            var root = Json.ParseObject(json);
            if (root == null)
            {
                m.AddDefaultProductionLine();
                return m;
            }

            // Version is taken as read, while MaxClients and MaxExtraMs fall back to their
            // defaults when the value read is zero or negative.
            m.Version = (int)Json.Long(root, "version");
            m.Updated = Json.Str(root, "updated") ?? "";
            m.Comment = Json.Str(root, "comment") ?? "";
            m.MaxClients = (int)Json.Long(root, "maxClients");
            if (m.MaxClients <= 0) m.MaxClients = ClientLimit.DefaultMaxClients;
            m.MaxExtraMs = (int)Json.Long(root, "maxExtraMs");
            if (m.MaxExtraMs <= 0) m.MaxExtraMs = 60;

            m.WsUrl = (Json.Str(root, "wsUrl") ?? "").Trim();

            // Each value goes through ToString and TryParse, so both numbers and numeric strings
            // are accepted and unparsable entries are skipped without error.
            if (Json.Get(root, "perPcCaps") is IDictionary<string, object> perPc)
            {
                foreach (var kv in perPc)
                {
                    if (int.TryParse(kv.Value?.ToString(), out var val))
                        m.PerPcCaps[kv.Key] = val;
                }
            }

            if (Json.Get(root, "weights") is IDictionary<string, object> weights)
            {
                foreach (var kv in weights)
                {
                    if (double.TryParse(kv.Value?.ToString(), out var val))
                        m.Weights[kv.Key] = val;
                }
            }

            // An endpoint value may be an object with host, port, name or displayName, and wsUrl,
            // or a plain "host:port" string handled by ParseEndpointString; objects with no host
            // are dropped.
            if (Json.Get(root, "endpoints") is IDictionary<string, object> endpoints)
            {
                foreach (var kv in endpoints)
                {
                    if (kv.Value is IDictionary<string, object> epObj)
                    {
                        string host = Json.Str(epObj, "host") ?? "";
                        int port = (int)Json.Long(epObj, "port");
                        // The display name prefers "name", then "displayName", then the dictionary
                        // key itself.
                        string displayName = Json.Str(epObj, "name") ?? Json.Str(epObj, "displayName") ?? kv.Key;
                        string epWs = (Json.Str(epObj, "wsUrl") ?? "").Trim();
                        if (!string.IsNullOrEmpty(host))
                        {
                            // A port of zero or below becomes LineEndpoint.DefaultGamePort.
                            var ep = new LineEndpoint(kv.Key, host, port > 0 ? port : LineEndpoint.DefaultGamePort, displayName);
                            ep.WsUrl = epWs;
                            m.Endpoints[kv.Key] = ep;
                        }
                    }
                    else if (kv.Value is string idStr && !string.IsNullOrEmpty(idStr))
                    {
                        m.Endpoints[kv.Key] = ParseEndpointString(kv.Key, idStr);
                    }
                }
            }

            // Ensures Endpoints is never empty when FromJson returns.
            if (m.Endpoints.Count == 0)
            {
                m.AddDefaultProductionLine();
            }

            return m;
        }

        /// <summary>
        /// Sets WsUrl only when it is blank and adds line1 only when no key matches it
        /// case-insensitively, so configured values are kept and repeated calls change nothing.
        /// </summary>
        public void AddDefaultProductionLine()
        {
            if (string.IsNullOrEmpty(WsUrl))
            {
                WsUrl = "wss://game-portal.example/ws";
            }

            if (!Endpoints.ContainsKey("line1"))
            {
                Endpoints["line1"] = new LineEndpoint("line1", "game.game-portal.example", LineEndpoint.DefaultGamePort, LineEndpoint.PrimaryLineDisplayName)
                {
                    WsUrl = "wss://game-portal.example/ws"
                };
            }
        }

        /// <summary>
        /// Resolution order is the named line's own WsUrl, then the manifest-wide WsUrl, then an
        /// empty string. Whitespace-only values count as missing, and the result is trimmed.
        /// </summary>
        public string GetEffectiveWsUrl(string? lineId = null)
        {
            if (!string.IsNullOrEmpty(lineId) && Endpoints.TryGetValue(lineId, out var ep) && ep != null && !string.IsNullOrWhiteSpace(ep.WsUrl))
            {
                return ep.WsUrl.Trim();
            }

            if (!string.IsNullOrWhiteSpace(WsUrl))
            {
                return WsUrl.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Splits at the last colon when the text after it parses as an integer. For example,
        /// "game.host:7000" gives host "game.host" and port 7000. "game.host" and "a:b" keep the
        /// whole string as the host and use DefaultGamePort. A colon at index 0 is not treated as a
        /// separator.
        /// </summary>
        private static LineEndpoint ParseEndpointString(string lineId, string hostAndPort)
        {
            string host = hostAndPort;
            int port = LineEndpoint.DefaultGamePort;
            int colon = host.LastIndexOf(':');
            if (colon > 0 && int.TryParse(host.Substring(colon + 1), out var parsedPort))
            {
                host = host.Substring(0, colon);
                port = parsedPort;
            }
            // Only the line1 ID gets the primary display name; every other line shows its ID.
            string name = string.Equals(lineId, "line1", StringComparison.OrdinalIgnoreCase) ? LineEndpoint.PrimaryLineDisplayName : lineId;
            return new LineEndpoint(lineId, host, port, name);
        }

        /// <summary>
        /// A missing path or file does nothing. Each non-empty value is read as a host:port string
        /// and replaces any endpoint with the same key, including one loaded from the manifest.
        /// </summary>
        public void LoadLaunchLinesJson(string? launchLinesPath)
        {
            if (string.IsNullOrEmpty(launchLinesPath) || !File.Exists(launchLinesPath))
                return;

            var text = File.ReadAllText(launchLinesPath, Encoding.UTF8);
            var dict = Json.ParseObject(text);
            if (dict != null)
            {
                foreach (var kv in dict)
                {
                    var v = kv.Value?.ToString();
                    if (!string.IsNullOrEmpty(v))
                    {
                        Endpoints[kv.Key] = ParseEndpointString(kv.Key, v);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the line's PerPcCaps override when it is positive; otherwise returns MaxClients,
        /// or the library default when MaxClients is not positive.
        /// </summary>
        public int GetPerPcCap(string lineId)
        {
            if (!string.IsNullOrEmpty(lineId) && PerPcCaps.TryGetValue(lineId, out var cap) && cap > 0)
                return cap;
            return MaxClients <= 0 ? ClientLimit.DefaultMaxClients : MaxClients;
        }

        /// <summary>
        /// An entry for the line ID wins over an entry for the host, and zero is accepted while
        /// negative weights are ignored. When neither entry exists, the weight is 30.
        /// </summary>
        public double GetWeight(string lineId, string? host = null)
        {
            if (!string.IsNullOrEmpty(lineId) && Weights.TryGetValue(lineId, out var w) && w >= 0)
                return w;
            if (!string.IsNullOrEmpty(host) && Weights.TryGetValue(host!, out var hostW) && hostW >= 0)
                return hostW;
            return 30d;
        }
    }
}
