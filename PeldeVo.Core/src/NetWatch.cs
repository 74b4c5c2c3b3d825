/*
 * Reports which processes hold established TCP connections by reading the Windows IPv4 and IPv6
 * owner-PID TCP tables. It can keep only rows whose remote port is in a given set.
 * ResolveMonitoredPorts builds such a set, in the form GetEstablishedPids accepts, from a built-in
 * baseline, caller ports, a line manifest and files under a client folder. A failed table query
 * yields null rather than a partial set. The rest of the file holds news and release-note models
 * and a static service that parses news JSON and Markdown notes, fetches news over HTTPS, and
 * builds fallback content and marquee text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace PeldeVo.Core
{
    /// <summary>
    /// 斷線監控——查遊戲 process 有沒有 ESTABLISHED 中的 TCP 連線。
    ///
    /// 限制：iphlpapi 是 Windows-only P/Invoke，需要 Windows。
    ///        查詢失敗時 GetEstablishedPids 回傳 null。
    /// </summary>
    public static class NetWatch
    {
        // —— Grace 設定 ——
        public static int LoginGraceSeconds = 180;
        public static int InGameDisconnectGraceSeconds = 150;
        public static int SlowRetrySeconds = 600;
        // kick detection
        public static int KickMaxConnectedSeconds = 300;
        public static int KickWindowSeconds = 900;
        public static int KickCount = 2;

        // —— P/Invoke ——
        private const int AF_INET = 2;
        private const int AF_INET6 = 23;
        private const int TCP_TABLE_OWNER_PID_ALL = 5;
        private const int MIB_TCP_STATE_ESTAB = 5;

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(
            IntPtr pTcpTable, ref int pdwSize,
            bool bOrder, int ulAf, int TableClass, int Reserved);

        /// <param name="filterRemotePort">只收此對端 port 的 ESTABLISHED。null=不過濾。</param>
        public static HashSet<int> GetEstablishedPids(int? filterRemotePort = null)
        {
            // A single port is wrapped in a one-element array so both overloads share one path;
            // null stays null and means no filtering.
            return GetEstablishedPids(filterRemotePort.HasValue ?
                new[] { filterRemotePort.Value } : null);
        }

        /// <summary>
        /// 只收「對端 port」在 filterRemotePorts 內的 ESTABLISHED，
        /// 避免登入器自己的 HTTPS 連線把 PID 誤判成遊戲已連線。
        /// filterRemotePorts 為 null 時不過濾。
        /// </summary>
        public static HashSet<int> GetEstablishedPids(IEnumerable<int> filterRemotePorts)
        {
            // filterSet stays null only when no port list is given; a non-null list whose ports
            // are all out of range (e.g. 0 or 70000) leaves an empty set that rejects every row,
            // so the result is empty rather than every PID.
            HashSet<int> filterSet = null;
            if (filterRemotePorts != null)
            {
                filterSet = new HashSet<int>();
                foreach (int port in filterRemotePorts)
                    if (port > 0 && port <= 65535) filterSet.Add(port);
            }

            // IPv4 and IPv6 PIDs go into one set, so a process connected in both families appears
            // once.
            var set = new HashSet<int>();
            try
            {
                // If CollectV6 throws after CollectV4 has filled the set, the partial set is
                // discarded and null is returned, so callers never get IPv4-only results.
                CollectV4(set, filterSet);
                CollectV6(set, filterSet);
                return set;
            }
            catch
            {
                // P/Invoke 失敗（沒有 iphlpapi 或權限不夠）→ 回傳 null 讓 fallback
                return null;
            }
        }

        /// <summary>
        /// 算出當下要監控的對端 port 集合，再交給 GetEstablishedPids。
        /// 來源合併：
        ///   1. 內建基線 DefaultMonitoredPorts 與 extraPorts
        ///   2. 傳入的線路 manifest 的 wsUrl + 每條 endpoint 的 port / wsUrl
        ///   3. 客戶端 scripts/ws_endpoint.txt 內的 URL
        ///   4. 沒傳 manifest 時讀 lines.json；再兜底 user/system.ini 內的 ws_endpoint
        /// 任一來源失敗都不阻斷。
        /// </summary>
        public static HashSet<int> ResolveMonitoredPorts(
            string clientRoot = null,
            LineManifest lineManifest = null,
            IEnumerable<int> extraPorts = null)
        {
            // The baseline is copied into a new set, so adding ports never changes
            // DefaultMonitoredPorts, and a port found by several sources is kept once.
            var ports = new HashSet<int>(DefaultMonitoredPorts);

            // 1) extraPorts (caller 手工指定)
            if (extraPorts != null)
            {
                foreach (int p in extraPorts)
                    if (p > 0 && p <= 65535) ports.Add(p);
            }

            // 2) 傳入的 manifest
            AddManifestPorts(ports, lineManifest);

            // Steps 3 and 4 need a client folder; a blank clientRoot returns only the baseline,
            // extraPorts and manifest ports.
            if (!string.IsNullOrWhiteSpace(clientRoot))
            {
                // 3) scripts/ws_endpoint.txt（一行一個 ws URL）
                try
                {
                    string path = Path.Combine(clientRoot, "scripts", "ws_endpoint.txt");
                    if (File.Exists(path))
                    {
                        // Each line is trimmed; blank lines and lines starting with # are skipped,
                        // and every other line is tried as a URL, so text that does not parse adds
                        // nothing.
                        foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
                        {
                            string line = (raw ?? "").Trim();
                            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                            TryAddWsUrlPort(ports, line);
                        }
                    }
                }
                catch { /* best-effort */ }

                // 4) 無 manifest 就本機讀 lines.json；再兜底 user/system.ini 的 ws_endpoint=
                if (lineManifest == null)
                {
                    // Each file source has its own try, so an unreadable or malformed file skips
                    // only that source.
                    try
                    {
                        string mp = Path.Combine(clientRoot, "lines.json");
                        // The size is checked against LineManifest.MaxManifestBytes before
                        // reading, so an oversized lines.json is skipped without being loaded.
                        if (File.Exists(mp) && new FileInfo(mp).Length <= LineManifest.MaxManifestBytes)
                        {
                            var m = LineManifest.FromJson(File.ReadAllText(mp, Encoding.UTF8));
                            AddManifestPorts(ports, m);
                        }
                    }
                    catch { }
                }
                // system.ini is read whenever clientRoot is set, whether or not a manifest was
                // passed.
                try
                {
                    string iniPath = Path.Combine(clientRoot, "user", "system.ini");
                    if (File.Exists(iniPath))
                    {
                        foreach (string raw in File.ReadAllLines(iniPath, Encoding.UTF8))
                        {
                            string line = (raw ?? "").Trim();
                            if (!line.StartsWith("ws_endpoint", StringComparison.OrdinalIgnoreCase)) continue;
                            int eq = line.IndexOf('=');
                            if (eq <= 0) continue;
                            TryAddWsUrlPort(ports, line.Substring(eq + 1).Trim());
                        }
                    }
                }
                catch { }
            }

            return ports;
        }

        private static void AddManifestPorts(HashSet<int> ports, LineManifest manifest)
        {
            // A null manifest adds nothing; otherwise its WsUrl is tried, then each non-null
            // endpoint adds its Port when in 1–65535 and its own WsUrl.
            if (manifest == null) return;
            TryAddWsUrlPort(ports, manifest.WsUrl);
            if (manifest.Endpoints != null)
            {
                foreach (var ep in manifest.Endpoints.Values)
                {
                    if (ep == null) continue;
                    if (ep.Port > 0 && ep.Port <= 65535) ports.Add(ep.Port);
                    TryAddWsUrlPort(ports, ep.WsUrl);
                }
            }
        }

        /// <summary>
        /// 解析 "ws://host:port" / "wss://host:port" / "http://gw:port" 的 port。
        /// "tcp" / "off" / "none" 沒有 port 可用，直接略過。
        /// </summary>
        private static void TryAddWsUrlPort(HashSet<int> ports, string rawUrl)
        {
            // Null, blank and the three keywords below add nothing.
            if (ports == null || string.IsNullOrWhiteSpace(rawUrl)) return;
            string trimmed = rawUrl.Trim();
            if (string.Equals(trimmed, "tcp", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, "off", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, "none", StringComparison.OrdinalIgnoreCase)) return;

            Uri u;
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out u))
            {
                if (u.Port > 0 && u.Port <= 65535) { ports.Add(u.Port); return; }
                // ws/wss 省略 port = 80/443
                if (string.Equals(u.Scheme, "wss", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(u.Scheme, "https", StringComparison.OrdinalIgnoreCase))
                    ports.Add(443);
                else if (string.Equals(u.Scheme, "ws", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(u.Scheme, "http", StringComparison.OrdinalIgnoreCase))
                    ports.Add(80);
            }
        }

        /// <summary>
        /// 內建監控的對端 port 基線。
        /// </summary>
        public static readonly int[] DefaultMonitoredPorts = new[] { LineEndpoint.DefaultGamePort, 443, 8080, 80 };

        /// <summary>
        /// With the layout below, state sits at byte 0, remote port at 16 and PID at 20 of each
        /// 24-byte row.
        /// </summary>
        private static void CollectV4(HashSet<int> set, HashSet<int> filterRemotePorts)
        {
            // MIB_TCPROW_OWNER_PID: state, localAddr, localPort, remoteAddr, remotePort, pid 各 4 bytes = 24 bytes.
            CollectTable(AF_INET, 24, 0, 16, 20, set, filterRemotePorts);
        }

        /// <summary>
        /// Offsets follow from the layout below: remote port at 16+4+4+16+4 = 44, state at 48, PID
        /// at 52 of each 56-byte row.
        /// </summary>
        private static void CollectV6(HashSet<int> set, HashSet<int> filterRemotePorts)
        {
            // MIB_TCP6ROW_OWNER_PID: localAddr(16) + localScope(4) + localPort(4) + remoteAddr(16)
            //   + remoteScope(4) + remotePort(4) + state(4) + pid(4) = 56 bytes.
            CollectTable(AF_INET6, 56, 48, 44, 52, set, filterRemotePorts);
        }

        /// <summary>
        /// The first call passes no buffer only to learn the required size in bufLen; its return
        /// value is not checked, and a zero size returns without adding anything.
        /// </summary>
        private static void CollectTable(int family, int rowSize, int stateOffset,
            int remotePortOffset, int pidOffset, HashSet<int> set, HashSet<int> filterRemotePorts)
        {
            int bufLen = 0;
            GetExtendedTcpTable(IntPtr.Zero, ref bufLen, false,
                family, TCP_TABLE_OWNER_PID_ALL, 0);
            if (bufLen <= 0) return;

            IntPtr ptr = Marshal.AllocHGlobal(bufLen);
            try
            {
                uint ret = GetExtendedTcpTable(ptr, ref bufLen, false,
                    family, TCP_TABLE_OWNER_PID_ALL, 0);
                // Any nonzero result, such as a table that grew after the size call, fails the
                // query, so GetEstablishedPids returns null instead of a set missing these rows.
                if (ret != 0) throw new InvalidOperationException("GetExtendedTcpTable failed with " + ret);

                // The table starts with a 4-byte row count followed by the rows, hence the +4 when
                // locating row i.
                int count = Marshal.ReadInt32(ptr);
                for (int i = 0; i < count; i++)
                {
                    // Example: IPv4 row 2 starts at ptr + 4 + 2*24 = ptr + 52; long arithmetic
                    // keeps the offset from overflowing int on 64-bit pointers.
                    IntPtr row = new IntPtr(ptr.ToInt64() + 4 + (long)i * rowSize);
                    int state = Marshal.ReadInt32(row, stateOffset);
                    // Only established rows are kept; listening, closing and other states are
                    // skipped.
                    if (state != MIB_TCP_STATE_ESTAB) continue;

                    if (filterRemotePorts != null)
                    {
                        // The remote port is read only when filtering; it is stored in network
                        // byte order in the low 16 bits.
                        int remotePortRaw = Marshal.ReadInt32(row, remotePortOffset);
                        // Swapping the two low bytes restores the port: 8080 (0x1F90) is read as
                        // 0x901F, and (0x1F << 8) | 0x90 gives back 0x1F90.
                        int remotePort = ((remotePortRaw & 0xff) << 8) | ((remotePortRaw >> 8) & 0xff);
                        if (!filterRemotePorts.Contains(remotePort)) continue;
                    }

                    int pid = Marshal.ReadInt32(row, pidOffset);
                    // PID 0 is never added.
                    if (pid > 0) set.Add(pid);
                }
            }
            finally
            {
                // Freed on every path, including the throw when the second call fails.
                Marshal.FreeHGlobal(ptr);
            }
        }
    }

    /// <summary>一筆遊戲新聞</summary>
    public sealed class NewsItem
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Date { get; set; }
        public string Category { get; set; }
        public string TagColor { get; set; }
        public string Content { get; set; }
        public string Url { get; set; }

        /// <summary>
        /// Matching ignores case; null, empty and unknown categories all get the same fallback
        /// colour.
        /// </summary>
        public static string ResolveTagColor(string category)
        {
            if (string.IsNullOrEmpty(category)) return "#61788F";
            switch (category.ToLowerInvariant())
            {
                case "update":     return "#3F9E6A";
                case "event":      return "#3D7FC4";
                case "important":  return "#C8453D";
                case "notice":     return "#D4AF37";
                default:           return "#61788F";
            }
        }
    }

    /// <summary>一筆發布日誌</summary>
    public sealed class ReleaseNoteEntry
    {
        public string Version { get; set; }
        public string Date { get; set; }
        public string Title { get; set; }
        public List<string> Highlights { get; set; } = new List<string>();
        public string RawMarkdown { get; set; }
    }

    public sealed class MarqueeTickerItem
    {
        public string Text { get; set; }
        public string Category { get; set; }
        public string Color { get; set; }
    }

    /// <summary>
    /// 新聞與發布日誌 API client。
    /// </summary>
    public static class NewsAndReleaseNotesService
    {
        public const string CurrentLauncherVersion = "2.0.0";

        /// <summary>從 jsonText 解析新聞陣列</summary>
        public static List<NewsItem> LoadNewsFromJson(string jsonText)
        {
            var items = new List<NewsItem>();
            // Blank input returns an empty list without parsing.
            if (string.IsNullOrWhiteSpace(jsonText)) return items;

            try
            {
                var serializer = new JavaScriptSerializer();
                object raw = serializer.DeserializeObject(jsonText);
                // JavaScriptSerializer yields object[] for a JSON array and Dictionary<string,
                // object> for an object, so a top-level object or scalar gives an empty list and
                // non-object elements are skipped.
                var arr = raw as object[];
                if (arr == null) return items;

                foreach (object element in arr)
                {
                    var dict = element as Dictionary<string, object>;
                    if (dict == null) continue;
                    // Missing keys default to Id 0, empty text and Category "notice"; TagColor
                    // uses tagColor when present and non-empty, otherwise it is derived from the
                    // category.
                    var item = new NewsItem
                    {
                        Id = dict.ContainsKey("id") ? Convert.ToInt32(dict["id"]) : 0,
                        Title = dict.ContainsKey("title") ? dict["title"].ToString() : "",
                        Date = dict.ContainsKey("date") ? dict["date"].ToString() : "",
                        Category = dict.ContainsKey("category") ? dict["category"].ToString() : "notice",
                        Content = dict.ContainsKey("content") ? dict["content"].ToString() : "",
                        Url = dict.ContainsKey("url") ? dict["url"].ToString() : "",
                        TagColor = dict.ContainsKey("tagColor") && !string.IsNullOrEmpty(dict["tagColor"]?.ToString())
                            ? dict["tagColor"].ToString()
                            : NewsItem.ResolveTagColor(
                                dict.ContainsKey("category") ? dict["category"].ToString() : "notice")
                    };
                    items.Add(item);
                }
            }
            catch
            {
                //空陣列容錯
            }

            // A conversion error in any element (e.g. a non-numeric id or a null title) jumps to
            // the catch, so parsing stops there but elements added before it are kept.
            return items;
        }

        /// <summary>透過 HTTPS 端點抓新聞。禁止明文 HTTP。</summary>
        public static async Task<List<NewsItem>> FetchNewsAsync(
            string httpsUrl, int timeoutMs = 5000)
        {
            // Only the scheme prefix is checked, and a non-https URL throws before any request is
            // made.
            if (!httpsUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                throw new HttpsRequiredException(httpsUrl, "news fetch requires https");

            // Timeouts and HTTP errors from GetStringAsync propagate to the caller; only the body
            // parsing is lenient.
            using (var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) })
            {
                string body = await client.GetStringAsync(httpsUrl);
                return LoadNewsFromJson(body);
            }
        }

        /// <summary>無法同步時給 UI 顯示的預設公告</summary>
        public static List<NewsItem> GetDefaultAnnouncements()
        {
            // Id 0 keeps this placeholder out of the marquee, since GetMarqueeTickerItems needs Id
            // > 0; Date is the local date at call time.
            return new List<NewsItem>
            {
                new NewsItem
                {
                    Id = 0, Title = "正在連線至不朽海盜王官網讀取最新公告...",
                    Category = "公告", TagColor = "#D4AF37",
                    Date = DateTime.Now.ToString("yyyy-MM-dd"),
                    Content = "若目前無法自動同步，請點擊此處前往官網 (www.belrator.example/news) 查看最新活動與更新資訊。",
                    Url = "https://www.belrator.example/news"
                }
            };
        }

        /// <summary>
        /// 解析 Markdown 的 ## 標題為版本條目，
        /// 並把 `- xxx` 或 `* xxx` 行收進 Highlights。
        /// </summary>
        public static List<ReleaseNoteEntry> LoadReleaseNotesFromMarkdown(string markdownText)
        {
            var entries = new List<ReleaseNoteEntry>();
            if (string.IsNullOrWhiteSpace(markdownText)) return entries;

            using (var reader = new StringReader(markdownText))
            {
                string line;
                ReleaseNoteEntry current = null;

                while ((line = reader.ReadLine()) != null)
                {
                    string trimmed = line.Trim();
                    // The "## " test covers the other two, so any trimmed line starting with "## "
                    // opens an entry, while "###" headings do not; lines before the first heading
                    // are ignored because current is still null.
                    if (trimmed.StartsWith("## [") || trimmed.StartsWith("## v") || trimmed.StartsWith("## "))
                    {
                        // The previous entry is stored when a new heading starts, and the last one
                        // after the loop.
                        if (current != null) entries.Add(current);
                        current = new ReleaseNoteEntry
                        {
                            Title = trimmed.TrimStart('#', ' ').Trim()
                        };
                        // " - " separates the fields of "[1.4.2] - 2026-10-20"; the '-' inside a
                        // date is kept, and "(2026-11-13)" loses its parentheses below.
                        string[] parts = current.Title.Split(new[] { " - ", " " }, StringSplitOptions.RemoveEmptyEntries);
                        // Example: "## v3.0 Hotfix" gives Title "v3.0 Hotfix", Version "3.0" and
                        // Date "Hotfix", because the second token becomes Date whatever it is; a
                        // one-token heading leaves Date null.
                        if (parts.Length > 0) current.Version = parts[0].Trim('[', ']', 'v');
                        if (parts.Length > 1) current.Date = parts[1].Trim('(', ')');
                    }
                    else if (current != null)
                    {
                        if (trimmed.StartsWith("- ") || trimmed.StartsWith("* "))
                        {
                            // The two-character marker is dropped; indented bullets count because
                            // the line was trimmed, and other body lines are discarded.
                            current.Highlights.Add(trimmed.Substring(2).Trim());
                        }
                    }
                }

                if (current != null) entries.Add(current);
            }

            return entries;
        }

        /// <summary>
        /// The first entry takes its version from CurrentLauncherVersion, so it follows that
        /// constant.
        /// </summary>
        public static List<ReleaseNoteEntry> GetDefaultReleaseNotes()
        {
            return new List<ReleaseNoteEntry>
            {
                new ReleaseNoteEntry
                {
                    Version = CurrentLauncherVersion, Date = "2026-11-13",
                    Title = "2.0.0 (2026-11-13) 全新官方登入器上線",
                    Highlights = new List<string>
                    {
                        "全新《talravan》暗金主題介面，首頁直連官網最新公告與即時在線人數",
                        "首頁官方實機宣傳影片播放：直連官網最新實戰短片與巡航預覽",
                        "多帳號掛機管理：安全記憶 10 組帳號密碼，一鍵啟動並自動選角進入遊戲",
                        "斷線自動重連守護：意外斷線或閃退時自動安全重登，頂號時智慧停止不互踢",
                        "多開監視牆：同時預覽多個遊戲視窗畫面，點擊即可快速切換操作",
                        "防睡眠護航與遊戲修復：防止電腦待機斷線，一鍵檢查遊戲必備元件"
                    }
                },
                new ReleaseNoteEntry
                {
                    Version = "1.4.2", Date = "2026-10-20",
                    Title = "1.4.2 (2026-10-20) 穩定性優化",
                    Highlights = new List<string>
                    {
                        "優化官網更新通道與檔案下載穩定度",
                        "改善繁體中文顯示與桌面捷徑建立體驗"
                    }
                }
            };
        }

        public static bool ShouldShowWhatsNew(string lastSeenVersion, string currentVersion = CurrentLauncherVersion)
        {
            if (string.IsNullOrEmpty(lastSeenVersion)) return true;
            // Only equality is tested after trimming lowercase 'v' from both ends: "1.4.2" shows,
            // "v2.0.0" does not, and "V2.0.0" shows because Trim is case-sensitive; an older or a
            // newer last-seen version both show.
            string lastT = lastSeenVersion.Trim('v'), currT = currentVersion.Trim('v');
            return !string.Equals(lastT, currT, StringComparison.OrdinalIgnoreCase);
        }

        public static List<MarqueeTickerItem> GetMarqueeTickerItems(IEnumerable<NewsItem> news = null)
        {
            // These three fixed items always come first, ahead of any news.
            var items = new List<MarqueeTickerItem>
            {
                new MarqueeTickerItem { Text = "✦ 歡迎來到《talravan TOP2026》！祝各位船長航行順利、滿載而歸！", Category = "welcome", Color = "#F0C469" },
                new MarqueeTickerItem { Text = "✦ 支援多帳號安全掛機與斷線自動重連，官方絕不索取帳號密碼。", Category = "security", Color = "#3F9E6A" },
                new MarqueeTickerItem { Text = "✦ 本服採用「港澳台專線（主線路）」直連，單機最高支援 10 開遊戲視窗。", Category = "status", Color = "#8BA1BB" }
            };
            if (news != null)
            {
                foreach (var n in news)
                {
                    // News items need a non-blank title and a positive Id, keep their input order,
                    // and take their colour from TagColor.
                    if (!string.IsNullOrWhiteSpace(n.Title) && n.Id > 0)
                        items.Add(new MarqueeTickerItem { Text = "✦ " + n.Title, Category = n.Category, Color = n.TagColor });
                }
            }
            return items;
        }

        public static string FormatMarqueeTickerString(IEnumerable<MarqueeTickerItem> items)
        {
            var parts = new List<string>();
            foreach (var item in items) parts.Add(item.Text);
            // Texts are joined with the separator; an empty list gives an empty string.
            return string.Join("   ✦   ", parts);
        }
    }
}
