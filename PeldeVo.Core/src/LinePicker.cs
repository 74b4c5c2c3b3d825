/*
 * Measures whether game endpoints are reachable, and how long a TCP connect takes, then chooses
 * one line for a client. ProbeAllAsync runs ProbeLatencyMsAsync for every endpoint at the same
 * time and keys the outcomes by line ID. SelectBestLine combines those probes with LineManifest
 * caps and weights and LineUsage counts. It tries the player's explicit choice first, then filters
 * to online lines under their cap, falls back to the first listed endpoint if none qualify, scores
 * the rest, and finally applies an optional sticky-line override. LinePickResult returns the
 * choice with all probes, scores and a readable reason.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace PeldeVo.Core
{
    /// <summary>
    /// 玩家端 TCP 連線探測結果。
    /// </summary>
    public sealed class LineProbeResult
    {
        public string LineId { get; set; } = "";
        public string Host { get; set; } = "";
        public int Port { get; set; }
        public bool IsOnline { get; set; }
        /// <summary>
        /// -1 means nothing was measured; an online result from the built-in probe is always at
        /// least 1.
        /// </summary>
        public int LatencyMs { get; set; } = -1;
        public string ErrorMessage { get; set; } = "";

        public override string ToString()
        {
            if (IsOnline)
                return $"{LineId} [{Host}:{Port}]: {LatencyMs}ms OK";
            else
                return $"{LineId} [{Host}:{Port}]: OFFLINE ({ErrorMessage ?? "unreachable"})";
        }
    }

    /// <summary>
    /// 選線演算法最終選擇結果。
    /// </summary>
    public sealed class LinePickResult
    {
        public string SelectedLineId { get; set; } = "";
        public LineEndpoint? SelectedEndpoint { get; set; }
        public bool IsFailover { get; set; }
        public string Reason { get; set; } = "";
        public Dictionary<string, LineProbeResult> Probes { get; set; } = new Dictionary<string, LineProbeResult>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, double> Scores { get; set; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        public override string ToString() => $"SelectedLine='{SelectedLineId}', Failover={IsFailover}, Reason='{Reason}'";
    }

    /// <summary>
    /// 玩家端 .NET 選線 TCP 延遲探測器。
    /// PowerShell なし。本物のネットワーク疎通、タイムアウト制御と混在失敗シナリオを厳格に判定。
    /// </summary>
    public static class LinePicker
    {
        /// <summary>
        /// When set, every ProbeLatencyMsAsync call is handed to this delegate with the same
        /// arguments, and none of the built-in validation or socket work runs.
        /// </summary>
        public static Func<string, string, int, int, Task<LineProbeResult>>? ProbeOverride;
        public const int DefaultProbeTimeoutMs = 2500;

        public static async Task<LineProbeResult> ProbeLatencyMsAsync(string lineId, string host, int port, int timeoutMs = DefaultProbeTimeoutMs)
        {
            if (ProbeOverride != null)
                return await ProbeOverride(lineId, host, port, timeoutMs);

            // Host and port are copied into the result even when they are invalid, so the caller
            // can still report which endpoint failed.
            var result = new LineProbeResult { LineId = lineId ?? "", Host = host ?? "", Port = port };
            if (string.IsNullOrWhiteSpace(host) || port <= 0)
            {
                result.IsOnline = false;
                result.ErrorMessage = "Invalid host or port";
                return result;
            }

            // Timing starts before the connect call, so when host is a name the measured latency
            // also includes name resolution.
            var sw = Stopwatch.StartNew();
            TcpClient? tcp = null;
            try
            {
                tcp = new TcpClient();
                tcp.NoDelay = true;
                var connectTask = tcp.ConnectAsync(host, port);
                // Races the connect against a delay. On timeout the method returns without waiting
                // for the connect attempt, and the finally block closes the client.
                var completed = await Task.WhenAny(connectTask, Task.Delay(timeoutMs));
                if (completed != connectTask)
                {
                    result.IsOnline = false;
                    result.ErrorMessage = $"Connect timed out after {timeoutMs}ms";
                    return result;
                }

                // Awaiting the finished task rethrows any connect failure into the catch block
                // below.
                await connectTask;
                sw.Stop();
                result.IsOnline = true;
                // Clamped to at least 1 ms, so a very fast local connect still reads as a positive
                // latency.
                result.LatencyMs = Math.Max(1, (int)sw.ElapsedMilliseconds);
                return result;
            }
            catch (Exception ex)
            {
                result.IsOnline = false;
                result.ErrorMessage = ex.Message;
                return result;
            }
            finally
            {
                if (tcp != null)
                {
                    // Only the connect time matters, so the socket is closed straight away and any
                    // error from closing is ignored.
                    try { tcp.Close(); } catch { }
                }
            }
        }

        public static async Task<Dictionary<string, LineProbeResult>> ProbeAllAsync(IEnumerable<LineEndpoint> endpoints, int timeoutMs = DefaultProbeTimeoutMs)
        {
            var results = new Dictionary<string, LineProbeResult>(StringComparer.OrdinalIgnoreCase);
            // A null input gives an empty map rather than an exception.
            if (endpoints == null) return results;

            var tasks = new List<Task<LineProbeResult>>();
            foreach (var ep in endpoints)
            {
                tasks.Add(ProbeLatencyMsAsync(ep.LineId, ep.Host, ep.Port, timeoutMs));
            }

            // WhenAll keeps endpoint order, so if two endpoints share a line ID (compared
            // case-insensitively), the later endpoint's result overwrites the earlier one.
            var probeResults = await Task.WhenAll(tasks);
            foreach (var pr in probeResults)
            {
                results[pr.LineId] = pr;
            }
            return results;
        }

        /// <summary>
        /// 最適線路の選別アルゴリズム（残量管理・ユーザー指定チョイス・確定的フォールバック）。
        /// </summary>
        public static LinePickResult SelectBestLine(
            string? preferredLine,
            LineManifest? manifest,
            LineUsage? usage,
            IDictionary<string, LineProbeResult>? probeResults,
            IList<LineEndpoint> endpoints,
            string? stickyLine = null)
        {
            // An empty list is rejected because the fallback step always reads endpoints[0].
            if (endpoints == null || endpoints.Count == 0)
                throw new ArgumentException("Endpoints list cannot be empty", nameof(endpoints));

            // Null arguments become empty defaults. With no probes, no line passes the health
            // check, so selection ends at the first-endpoint fallback.
            manifest ??= new LineManifest();
            usage ??= new LineUsage();
            probeResults ??= new Dictionary<string, LineProbeResult>(StringComparer.OrdinalIgnoreCase);

            var result = new LinePickResult();
            foreach (var kv in probeResults)
            {
                result.Probes[kv.Key] = kv.Value;
            }

            // レベル 1: ユーザーの手動選択を尊重（オンラインかつキャップ未満ならそれを使用、満員ならフォールバック）
            if (!string.IsNullOrWhiteSpace(preferredLine) &&
                !string.Equals(preferredLine, "auto", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(preferredLine, "自動", StringComparison.OrdinalIgnoreCase))
            {
                // A preference that names no listed endpoint is ignored without setting failover,
                // and selection continues automatically.
                var preferredEp = endpoints.FirstOrDefault(e => string.Equals(e.LineId, preferredLine, StringComparison.OrdinalIgnoreCase));
                if (preferredEp != null)
                {
                    // A line counts as reachable only if its probe exists, reports online and has
                    // a non-negative latency.
                    bool hasProbe = probeResults.TryGetValue(preferredEp.LineId, out var pr) && pr.IsOnline && pr.LatencyMs >= 0;
                    bool isFull = LineQuota.IsLineFull(preferredEp.LineId, manifest, usage);

                    if (hasProbe && !isFull)
                    {
                        result.SelectedLineId = preferredEp.LineId;
                        result.SelectedEndpoint = preferredEp;
                        result.IsFailover = false;
                        result.Reason = $"玩家手動指定線路 {preferredEp.LineId}（連線正常，延遲 {pr!.LatencyMs}ms）";
                        return result;
                    }
                    else
                    {
                        // Failover is flagged and the reason saved here, so later steps add to
                        // this reason instead of replacing it.
                        result.IsFailover = true;
                        string failReason = !hasProbe ? $"指定線路 {preferredEp.LineId} 離線或無回應" : $"指定線路 {preferredEp.LineId} 已達單機上限 ({manifest.GetPerPcCap(preferredEp.LineId)})";
                        result.Reason = failReason + "，自動容錯改走最佳替代線路";
                    }
                }
            }

            // レベル 2: ユーザーの好みが満員やオフラインの場合は、自動フェイルオーバーアルゴリズムへ移行
            // フィルタ: オンラインかつ容量に空きがあるもの
            var healthy = new List<LineEndpoint>();
            foreach (var ep in endpoints)
            {
                bool hasProbe = probeResults.TryGetValue(ep.LineId, out var pr) && pr.IsOnline && pr.LatencyMs >= 0;
                bool isFull = LineQuota.IsLineFull(ep.LineId, manifest, usage);
                if (hasProbe && !isFull)
                {
                    healthy.Add(ep);
                }
            }

            // 決定的フォールバック: 利用可能な線路がない場合、プローブチェックをバイパスしてリスト先頭の線路に強制フォールバック
            if (healthy.Count == 0)
            {
                // Chosen without any probe check, so the caller's list order decides the fallback
                // line, and that line may be offline or full.
                var fallbackEp = endpoints[0]; // 定型順序の先頭
                result.SelectedLineId = fallbackEp.LineId;
                result.SelectedEndpoint = fallbackEp;
                result.IsFailover = true;
                result.Reason = (string.IsNullOrEmpty(result.Reason) ? "" : result.Reason + " | ") +
                    $"所有線路皆離線或已滿載，採確定性回退選擇預設線路 {fallbackEp.LineId}";
                return result;
            }

            // レベル 3: 最適な加重スコア線路を計算
            double bestScore = double.MaxValue;
            LineEndpoint? bestEp = null;
            foreach (var ep in healthy)
            {
                // Every healthy line passed the probe lookup above, so this indexer always finds
                // an entry.
                var pr = probeResults[ep.LineId];
                double weight = manifest.GetWeight(ep.LineId, ep.Host);
                // The load penalty is 40 points per active connection, divided by the line's
                // weight, with weights below 1 treated as 1. For example, line A at 50 ms with 3
                // connections and weight 30 scores 50 + 120/30 = 54. Line B at 45 ms with 6
                // connections and weight 30 scores 45 + 240/30 = 53, so B wins.
                double loadPenalty = (usage.GetCount(ep.LineId) * 40.0) / Math.Max(1.0, weight);
                double score = pr.LatencyMs + loadPenalty;

                result.Scores[ep.LineId] = score;

                if (score < bestScore)
                {
                    bestScore = score;
                    bestEp = ep;
                }
                else if (Math.Abs(score - bestScore) < 0.001 && string.Compare(ep.LineId, bestEp!.LineId, StringComparison.Ordinal) < 0)
                {
                    bestEp = ep;
                }
            }

            // レイテンシ固定 (Sticky) の適用
            if (!string.IsNullOrEmpty(stickyLine) && result.Scores.TryGetValue(stickyLine, out var stickyScore))
            {
                // The sticky line is kept when its score is within MaxExtraMs of the best. For
                // example, with a best score of 53 and MaxExtraMs of 60, any sticky score up to
                // 113 keeps the current line. Only healthy lines have scores, so an offline or
                // full sticky line is never kept.
                if (stickyScore <= bestScore + manifest.MaxExtraMs)
                {
                    var stickyEp = healthy.FirstOrDefault(e => string.Equals(e.LineId, stickyLine, StringComparison.OrdinalIgnoreCase));
                    if (stickyEp != null)
                    {
                        bestEp = stickyEp;
                        // bestScore is replaced so that the reason text reports the chosen line's
                        // own score.
                        bestScore = stickyScore;
                    }
                }
            }

            result.SelectedLineId = bestEp!.LineId;
            result.SelectedEndpoint = bestEp;
            string scoreDetails = string.Join(", ", result.Scores.Select(kv => $"{kv.Key}={kv.Value:F1}"));
            string autoReason = $"自動加權選線：選擇 {bestEp.LineId} (延遲={probeResults[bestEp.LineId].LatencyMs}ms, 負載={usage.GetCount(bestEp.LineId)}, 分數={bestScore:F1} | 評分: [{scoreDetails}])";

            // After a failed manual choice, the earlier explanation stays in front of the
            // automatic one.
            if (result.IsFailover)
            {
                result.Reason = result.Reason + " -> " + autoReason;
            }
            else
            {
                result.Reason = autoReason;
            }

            return result;
        }
    }
}
