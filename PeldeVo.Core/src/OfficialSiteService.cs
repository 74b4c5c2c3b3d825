/*
 * Collects the game's public status (online players, level cap, server state, news list and promo
 * video) from the official site and turns it into an OfficialSiteSnapshot. FetchSnapshotAsync
 * first tries the JSON launcher feed under a short timeout and returns it directly when every
 * field is filled. Otherwise it downloads the home, news index and status pages in parallel,
 * scrapes them with the regexes at the bottom, and merges the results with feed values taking
 * priority. OfflineText doubles as a "not found" marker that every parse and merge step compares
 * by value. EnsureMediaCachedAsync separately downloads media into a local cache folder through a
 * temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PeldeVo.Core
{
    /// <summary>
    /// 官網資料抓取：只讀官網的啟動器資料、首頁、公告頁、狀態頁。
    /// HTML 結構以官網實際輸出為準；任何欄位缺失都會降級到「暫無法連線官網」，不會讀錯欄位。
    /// </summary>
    public static class OfficialSiteService
    {
        /// <summary>
        /// HomeUrl also serves as the base URI that CleanUrl resolves root-relative links against,
        /// so scraped "/path" values become absolute https URLs on this host.
        /// </summary>
        public const string HomeUrl = "https://www.gamesite.example/";
        public const string NewsIndexUrl = "https://www.gamesite.example/news";
        public const string StatusUrl = "https://www.gamesite.example/status";
        /// <summary>
        /// FetchSnapshotAsync reads this feed first, under its own shorter cancellation limit,
        /// before any HTML page is requested.
        /// </summary>
        public const string LauncherFeedUrl = "https://www.gamesite.example/api/launcher_feed";

        /// <summary>官網資料拿不到時顯示的文字。</summary>
        private const string OfflineText = "暫無法連線官網";
        /// <summary>公告清單最多保留 8 筆最新。</summary>
        private const int MaxNewsItems = 8;

        /// <summary>
        /// Any id of zero or below falls back to the index page. For example, 42 gives NewsIndexUrl
        /// + "/42", the same "/news/{id}" form that the news regexes capture from hrefs.
        /// </summary>
        public static string BuildNewsUrl(int newsId)
        {
            return newsId > 0 ? (NewsIndexUrl + "/" + newsId) : NewsIndexUrl;
        }

        /// <summary>
        /// If LocalApplicationData resolves to an empty path, the temp folder is used instead. The
        /// folder is created on demand, so callers always receive an existing directory, and any
        /// I/O exception from creating it reaches the caller.
        /// </summary>
        public static string GetCacheDirectory()
        {
            string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(baseDir)) baseDir = Path.GetTempPath();
            string dir = Path.Combine(baseDir, "PeldeVo", "cache");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }

        // -------------------- 解析：html5 video --------------------

        /// <summary>從前台 HTML 裡挑出“首頁宣傳影片”。候選區塊會被打分，取最高分者。</summary>
        public static PromoVideoInfo ParsePromoVideo(string html, string fallbackTitle = "", string fallbackArticleUrl = null, string fallbackDate = "")
        {
            // Each <video> block is scored and the highest score wins. Example: a block with an
            // mp4 and a poster, outside hero-media and with controls, scores 100+20+50+30 = 150.
            // It gains 10 more for a foreign host and 40 more if the title hint appears shortly
            // after the block. A hero-media background clip with the same URLs and no controls
            // scores only 120.
            if (string.IsNullOrWhiteSpace(html)) return null;
            string bestVideo = null, bestPoster = null;
            int bestScore = int.MinValue;
            string titleHint = null;

            // The hint is the 2–32 character name between 《 》 in fallbackTitle. Without such
            // brackets no hint is used and the +40 bonus can never apply.
            if (!string.IsNullOrEmpty(fallbackTitle))
            {
                Match mb = BracketTitleRegex.Match(fallbackTitle);
                if (mb.Success) titleHint = mb.Groups["name"].Value;
            }

            MatchCollection htmlMatches = HtmlVideoBlockRegex.Matches(html);
            if (htmlMatches.Count > 0)
            {
                foreach (Match m in htmlMatches)
                {
                    string attrs = m.Groups["attrs"].Value;
                    string body = m.Groups["body"].Value;
                    string poster = null;
                    string video = null;
                    Match pm = PosterAttrRegex.Match(attrs);
                    if (pm.Success) poster = CleanUrl(pm.Groups["poster"].Value);
                    // A <source> child with an .mp4 src takes priority over a src attribute on the
                    // <video> tag itself. Both regexes require ".mp4" somewhere in the URL.
                    Match sm = SourceSrcRegex.Match(body);
                    if (sm.Success) video = CleanUrl(sm.Groups["mp4"].Value);
                    else
                    {
                        Match vm = VideoSrcAttrRegex.Match(attrs);
                        if (vm.Success) video = CleanUrl(vm.Groups["mp4"].Value);
                    }
                    // Blocks yielding neither a usable video URL nor a poster are skipped
                    // entirely, so they cannot win with their context bonuses alone.
                    if (string.IsNullOrEmpty(video) && string.IsNullOrEmpty(poster)) continue;
                    // Only the 180 characters before "<video" are examined. Whichever marker
                    // occurs last in that window decides the context. If neither occurs, both
                    // flags are false and the block gets the +50 "not hero" bonus.
                    int look = Math.Max(0, m.Index - 180);
                    string prefix = html.Substring(look, m.Index - look);
                    int lastHero = prefix.LastIndexOf("hero-media", StringComparison.OrdinalIgnoreCase);
                    int lastCard = prefix.LastIndexOf("promo-card", StringComparison.OrdinalIgnoreCase);
                    bool insideHeroMedia = lastHero >= 0 && lastHero > lastCard;
                    bool insidePromoCard = lastCard >= 0 && lastCard > lastHero;
                    bool hasControls = attrs.IndexOf("controls", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool externalHost = false;
                    Uri uri;
                    // CleanUrl only returns absolute https URLs, so any non-null video parses
                    // here. Root-relative sources were already resolved onto the site host and so
                    // never count as external.
                    if (!string.IsNullOrEmpty(video) && Uri.TryCreate(video, UriKind.Absolute, out uri))
                    {
                        externalHost = !uri.Host.Equals("www.gamesite.example", StringComparison.OrdinalIgnoreCase)
                                    && !uri.Host.Equals("gamesite.example", StringComparison.OrdinalIgnoreCase);
                    }
                    int score = 0;
                    if (!string.IsNullOrEmpty(video)) score += 100;
                    if (!string.IsNullOrEmpty(poster)) score += 20;
                    if (!insideHeroMedia) score += 50;
                    if (insidePromoCard || hasControls) score += 30;
                    if (externalHost) score += 10;
                    if (!string.IsNullOrEmpty(titleHint))
                    {
                        // The title hint is searched in at most 240 characters after the closing
                        // </video>. When the block ends the document, remain is 0 and the check is
                        // skipped.
                        int end = m.Index + m.Length;
                        int remain = Math.Min(240, html.Length - end);
                        if (remain > 0)
                        {
                            string after = html.Substring(end, remain);
                            if (after.IndexOf(titleHint, StringComparison.OrdinalIgnoreCase) >= 0) score += 40;
                        }
                    }
                    // The comparison is strict and bestScore starts at int.MinValue. The first
                    // accepted block is therefore always taken, and a later block must score
                    // strictly higher to replace it, so ties keep the earlier block.
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestVideo = video;
                        bestPoster = poster;
                    }
                }
            }
            // The bracket-tag form "[video:url|poster]" is tried only when no HTML5 block produced
            // anything. Its pattern accepts http, but CleanUrl then rejects non-https values,
            // which leaves those fields null.
            if (string.IsNullOrEmpty(bestVideo) && string.IsNullOrEmpty(bestPoster))
            {
                Match bb = BbVideoRegex.Match(html);
                if (bb.Success)
                {
                    bestVideo = CleanUrl(bb.Groups["mp4"].Value);
                    bestPoster = CleanUrl(bb.Groups["poster"].Value);
                }
            }
            // When neither a video nor a poster is found, null is returned. Callers treat null as
            // "no promo" rather than as an empty object.
            if (string.IsNullOrEmpty(bestVideo) && string.IsNullOrEmpty(bestPoster)) return null;
            return new PromoVideoInfo
            {
                VideoUrl = bestVideo ?? "",
                PosterUrl = bestPoster ?? "",
                Title = fallbackTitle ?? "",
                Date = fallbackDate ?? "",
                ArticleUrl = string.IsNullOrEmpty(fallbackArticleUrl) ? NewsIndexUrl : fallbackArticleUrl
            };
        }

        public static OfficialSiteSnapshot ParseHomeAndStatusHtml(string homeHtml, string statusHtml = null)
        {
            // This is the same parse with no news-index page, so news comes only from the home
            // page.
            return ParseHomeStatusAndNewsHtml(homeHtml, statusHtml, null);
        }

        public static OfficialSiteSnapshot ParseHomeStatusAndNewsHtml(string homeHtml, string statusHtml, string newsHtml)
        {
            OfficialSiteSnapshot snap = new OfficialSiteSnapshot();
            // Only the home or news page counts as "connected". A status page that loads on its
            // own still leaves IsConnected false, and the server status then stays OfflineText.
            snap.IsConnected = !string.IsNullOrWhiteSpace(homeHtml) || !string.IsNullOrWhiteSpace(newsHtml);
            snap.OnlinePlayersText = OfflineText;
            snap.LevelCapText = OfflineText;
            snap.ServerStatusText = OfflineText;

            // ---------- 1. 首頁 statbox ----------
            if (!string.IsNullOrWhiteSpace(homeHtml))
            {
                // Every statbox is examined, so if several carry the same label, the last one
                // wins. The person suffix is appended only if the number lacks it.
                foreach (Match m in StatBoxRegex.Matches(homeHtml))
                {
                    string num = CleanText(m.Groups["num"].Value);
                    string lbl = CleanText(m.Groups["lbl"].Value);
                    if (lbl.Contains("在線人數") && !string.IsNullOrEmpty(num))
                        snap.OnlinePlayersText = num.EndsWith("人") ? num : num + " 人";
                    else if (lbl.Contains("開放等級") && !string.IsNullOrEmpty(num))
                        snap.LevelCapText = num;
                }
                // 英雄 eyebrow / strip-item 雙路補齊
                if (snap.OnlinePlayersText == OfflineText || snap.LevelCapText == OfflineText)
                {
                    // The fallbacks run in priority order, and each one fills a field only while
                    // it still equals OfflineText. The order is: statbox, hero eyebrow, the online
                    // pattern anywhere on the page, strip items for the level, and finally the
                    // level-cap pattern anywhere on the page.
                    foreach (Match c in HeroEyebrowRegex.Matches(homeHtml))
                    {
                        string text = CleanText(c.Groups["text"].Value);
                        if (snap.OnlinePlayersText == OfflineText)
                        {
                            Match mo = HeroOnlineRegex.Match(text);
                            if (mo.Success) snap.OnlinePlayersText = mo.Groups["num"].Value + " 人";
                        }
                        if (snap.LevelCapText == OfflineText)
                        {
                            Match mh = HeroLevelCapRegex.Match(text);
                            // NormalizeLevelText turns captures such as "lv 80" into "Lv.80", so
                            // every source displays the same way.
                            if (mh.Success) snap.LevelCapText = NormalizeLevelText(mh.Groups["lvl"].Value);
                        }
                    }
                }
                if (snap.OnlinePlayersText == OfflineText)
                {
                    Match m = HeroOnlineRegex.Match(homeHtml);
                    if (m.Success) snap.OnlinePlayersText = m.Groups["num"].Value + " 人";
                }
                if (snap.LevelCapText == OfflineText)
                {
                    // The first strip item whose label mentions the limit or level wins. A "Lv"
                    // token in its value is preferred. Otherwise the raw non-empty value is used
                    // as-is, and both branches stop the loop.
                    foreach (Match m in StripItemRegex.Matches(homeHtml))
                    {
                        string lbl = CleanText(m.Groups["lbl"].Value);
                        string val = CleanText(m.Groups["val"].Value);
                        if (lbl.Contains("上限") || lbl.Contains("等級"))
                        {
                            Match lm = LevelTokenRegex.Match(val);
                            if (lm.Success)
                            {
                                snap.LevelCapText = NormalizeLevelText(lm.Groups["lvl"].Value);
                                break;
                            }
                            if (!string.IsNullOrEmpty(val))
                            {
                                snap.LevelCapText = val;
                                break;
                            }
                        }
                    }
                }
                if (snap.LevelCapText == OfflineText)
                {
                    Match mh = HeroLevelCapRegex.Match(homeHtml);
                    if (mh.Success) snap.LevelCapText = NormalizeLevelText(mh.Groups["lvl"].Value);
                }
            }

            // ---------- 2. 公告（首頁區塊 + /news 合併） ----------
            List<NewsItem> homeNews = ParseNewsItems(homeHtml);
            List<NewsItem> listNews = ParseNewsItems(newsHtml);
            snap.News = MergeNewsItems(MaxNewsItems, homeNews, listNews);

            // ---------- 3. 宣傳影片 ----------
            if (!string.IsNullOrWhiteSpace(homeHtml))
            {
                // The promo is tied to the first video-like news item, or else to the newest item.
                // Its title supplies the bracket hint and its URL becomes the article link. With
                // no news at all, a fixed title and the index URL are used.
                NewsItem preferred = FindPreferredVideoNews(snap.News);
                if (preferred == null && snap.News.Count > 0) preferred = snap.News[0];
                snap.PromoVideo = ParsePromoVideo(homeHtml,
                    preferred != null ? preferred.Title : "不朽海盜王官方實機宣傳影片",
                    preferred != null ? preferred.Url : NewsIndexUrl,
                    preferred != null ? preferred.Date : "");
            }

            // ---------- 4. 狀態頁：updated_at + 登入網關 ----------
            if (!string.IsNullOrWhiteSpace(statusHtml))
            {
                Match mu = UpdatedAtRegex.Match(statusHtml);
                // The capture allows only digits, dashes, colons and whitespace, so text after the
                // timestamp is cut off. CleanText then trims any trailing whitespace.
                if (mu.Success) snap.StatusUpdatedAt = CleanText(mu.Groups[1].Value);

                Match mg = GatewayStatusRegex.Match(statusHtml);
                if (mg.Success)
                {
                    string gs = CleanText(mg.Groups[1].Value);
                    // Only the two recognised words count as normal. Any other gateway text is
                    // shown verbatim, and ServerIsNormal keeps its default of false.
                    snap.ServerStatusText = (gs == "正常") ? "正常開放" : gs;
                    snap.ServerIsNormal = (gs == "正常" || gs == "開放");
                }
                else if (snap.IsConnected)
                {
                    // The status page loaded but has no gateway row. If the home or news page
                    // loaded, the server is assumed to be open.
                    snap.ServerStatusText = "正常開放";
                    snap.ServerIsNormal = true;
                }
            }
            else if (snap.IsConnected)
            {
                // The status page is missing or empty, but the site answered, so the server is
                // likewise assumed to be open.
                snap.ServerStatusText = "正常開放";
                snap.ServerIsNormal = true;
            }
            return snap;
        }

        /// <summary>
        /// Three page layouts are tried in order, and only the first layout with at least one match
        /// is used; the layouts are never mixed. Every item gets the fixed placeholder content and
        /// a URL rebuilt from its id rather than from the scraped href.
        /// </summary>
        public static List<NewsItem> ParseNewsItems(string html)
        {
            List<NewsItem> list = new List<NewsItem>();
            if (string.IsNullOrWhiteSpace(html)) return list;

            MatchCollection rowMatches = NewsRowRegex.Matches(html);
            if (rowMatches.Count == 0) rowMatches = NewsCardRegex.Matches(html);
            if (rowMatches.Count == 0) rowMatches = NewsV3CardRegex.Matches(html);

            HashSet<int> seenIds = new HashSet<int>();
            foreach (Match m in rowMatches)
            {
                int id;
                // The id group is digits only, so parsing fails only when the number overflows
                // int. Such rows, and repeated ids within the same page, are dropped.
                if (!int.TryParse(m.Groups["id"].Value, out id)) continue;
                if (!seenIds.Add(id)) continue;

                string tag = CleanText(m.Groups["tag"].Value);
                string title = CleanText(m.Groups["title"].Value);
                string date = CleanText(m.Groups["date"].Value);
                // The mapped category key only chooses the tag colour. The displayed Category
                // stays the raw tag text, with a default word when the tag is empty.
                string cat = MapTagToCategory(tag);

                list.Add(new NewsItem
                {
                    Id = id,
                    Title = title,
                    Date = date,
                    Category = string.IsNullOrEmpty(tag) ? "公告" : tag,
                    TagColor = NewsItem.ResolveTagColor(cat),
                    Content = "點擊此公告前往不朽海盜王官網閱讀完整內容。",
                    Url = BuildNewsUrl(id)
                });
            }
            return list;
        }

        public static OfficialSiteSnapshot ParseLauncherFeedJson(string jsonText)
        {
            // Null means "feed unusable", and the caller then falls back to HTML scraping. Several
            // spellings are accepted for each field, and the first non-blank value wins.
            if (string.IsNullOrWhiteSpace(jsonText)) return null;
            try
            {
                Dictionary<string, object> root = Json.ParseObject(jsonText);
                if (root == null || root.Count == 0) return null;
                // An explicit boolean "ok": false rejects the whole feed. A missing or non-boolean
                // "ok" is ignored.
                if (root.ContainsKey("ok") && Json.Get(root, "ok") is bool && !((bool)Json.Get(root, "ok"))) return null;

                string onlineRaw = FirstNonEmpty(
                    Json.Str(root, "onlinePlayersText"),
                    Json.Str(root, "onlinePlayers"),
                    Json.Str(root, "online_players"),
                    Json.Str(root, "online"));
                string levelRaw = FirstNonEmpty(
                    Json.Str(root, "levelCapText"),
                    Json.Str(root, "levelCap"),
                    Json.Str(root, "level_cap"),
                    Json.Str(root, "open_level"),
                    Json.Str(root, "openLevel"));
                string statusRaw = FirstNonEmpty(
                    Json.Str(root, "serverStatusText"),
                    Json.Str(root, "serverStatus"),
                    Json.Str(root, "server_status"),
                    Json.Str(root, "status"));
                object gatewayObj = Json.Get(root, "gateway_online") ?? Json.Get(root, "gatewayOnline");
                bool hasGatewayBool = gatewayObj is bool;
                string updatedAt = FirstNonEmpty(
                    Json.Str(root, "statusUpdatedAt"),
                    Json.Str(root, "status_updated_at"),
                    Json.Str(root, "updatedAt"),
                    Json.Str(root, "updated_at"));

                List<NewsItem> news = new List<NewsItem>();
                // Rows come from the first non-empty array among "news", "items" and "articles".
                // Entries that are not JSON objects are skipped.
                List<object> rows = Json.List(root, "news");
                if (rows.Count == 0) rows = Json.List(root, "items");
                if (rows.Count == 0) rows = Json.List(root, "articles");
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (object r in rows)
                {
                    IDictionary<string, object> o = r as IDictionary<string, object>;
                    if (o == null) continue;
                    int id = (int)Json.Long(o, "id");
                    string title = (Json.Str(o, "title") ?? "").Trim();
                    string date = (FirstNonEmpty(Json.Str(o, "date"), Json.Str(o, "publishedAt"), Json.Str(o, "published_at")) ?? "").Trim();
                    string tag = (FirstNonEmpty(Json.Str(o, "category"), Json.Str(o, "tag")) ?? "").Trim();
                    string tagColor = (FirstNonEmpty(Json.Str(o, "tagColor"), Json.Str(o, "tag_color")) ?? "").Trim();
                    string content = (FirstNonEmpty(Json.Str(o, "content"), Json.Str(o, "summary")) ?? "").Trim();
                    // A url value that CleanUrl rejects, such as http or a relative path without a
                    // leading slash, is replaced by the URL built from the id. For ids of zero or
                    // below this is the index page.
                    string url = CleanUrl(Json.Str(o, "url")) ?? BuildNewsUrl(id);
                    // An entry needs a positive id or a non-empty title. The duplicate key then
                    // uses the same "id:" or "url:…|title" scheme as MergeNewsItems.
                    if (id <= 0 && string.IsNullOrEmpty(title)) continue;
                    string key = id > 0 ? ("id:" + id) : ("url:" + url + "|" + title);
                    if (!seen.Add(key)) continue;
                    string resolvedTag = MapTagToCategory(tag);
                    news.Add(new NewsItem
                    {
                        Id = id,
                        Title = title,
                        Date = date,
                        Category = string.IsNullOrEmpty(tag) ? "公告" : tag,
                        TagColor = string.IsNullOrEmpty(tagColor) ? NewsItem.ResolveTagColor(resolvedTag) : tagColor,
                        Content = string.IsNullOrEmpty(content) ? "點擊此公告前往不朽海盜王官網閱讀完整內容。" : content,
                        Url = url
                    });
                    // The list stops after MaxNewsItems rows, and later rows are never read.
                    if (news.Count >= MaxNewsItems) break;
                }

                // A single promo object is looked up under three keys. If it is missing or has no
                // video, the promo list is scanned. The first parsable candidate is kept as a
                // poster-only fallback until a candidate with a video replaces it.
                PromoVideoInfo promo = ParsePromoNode(Json.Get(root, "promoVideo") ?? Json.Get(root, "promo_video") ?? Json.Get(root, "promo"));
                if (promo == null || !promo.HasVideo)
                {
                    List<object> promoList = Json.List(root, "promo_videos");
                    if (promoList.Count == 0) promoList = Json.List(root, "promoVideos");
                    foreach (object pn in promoList)
                    {
                        PromoVideoInfo cand = ParsePromoNode(pn);
                        if (cand == null) continue;
                        if (promo == null) promo = cand;
                        if (cand.HasVideo) { promo = cand; break; }
                    }
                }

                // A feed carrying only updatedAt, or nothing recognisable, is treated as unusable
                // and returns null.
                bool hasAny = news.Count > 0 || promo != null
                           || !string.IsNullOrWhiteSpace(onlineRaw)
                           || !string.IsNullOrWhiteSpace(levelRaw)
                           || !string.IsNullOrWhiteSpace(statusRaw)
                           || hasGatewayBool;
                if (!hasAny) return null;

                string finalOnline = OfflineText;
                if (!string.IsNullOrWhiteSpace(onlineRaw))
                {
                    string o = onlineRaw.Trim();
                    // Example: "123" becomes "123 人", while a value already ending in the suffix
                    // is kept unchanged.
                    finalOnline = o.EndsWith("人") ? o : (o + " 人");
                }
                string finalLevel = !string.IsNullOrWhiteSpace(levelRaw)
                    ? NormalizeLevelText(levelRaw.Trim())
                    : OfflineText;
                string finalStatus = OfflineText;
                bool finalNormal = false;
                // Status text takes precedence over the gateway boolean. Text that is not one of
                // the three normal words leaves finalNormal false. Without text, true maps to the
                // open wording and false to the maintenance wording.
                if (!string.IsNullOrWhiteSpace(statusRaw))
                {
                    string s = statusRaw.Trim();
                    finalStatus = (s == "正常") ? "正常開放" : s;
                    finalNormal = (s == "正常" || s == "正常開放" || s == "開放");
                }
                else if (hasGatewayBool)
                {
                    bool gw = (bool)gatewayObj;
                    finalStatus = gw ? "正常開放" : "維護中";
                    finalNormal = gw;
                }
                // 若 server 有給 json 布林即直接信任（重要！不然 API 的 serverStatus 為空字串時，完全不會覆寫成 true）
                object nj = Json.Get(root, "serverIsNormal");
                // The three flag keys are checked in order, and only the first one holding a real
                // boolean overrides finalNormal.
                if (nj is bool) finalNormal = (bool)nj;
                else
                {
                    nj = Json.Get(root, "server_is_normal");
                    if (nj is bool) finalNormal = (bool)nj;
                    else
                    {
                        nj = Json.Get(root, "isNormal");
                        if (nj is bool) finalNormal = (bool)nj;
                    }
                }
                // Unless the feed explicitly says otherwise, a parsed feed counts as connected.
                bool isConn = true;
                nj = Json.Get(root, "isConnected");
                if (nj is bool) isConn = (bool)nj;

                return new OfficialSiteSnapshot
                {
                    IsConnected = isConn,
                    OnlinePlayersText = finalOnline,
                    LevelCapText = finalLevel,
                    ServerStatusText = finalStatus,
                    ServerIsNormal = finalNormal,
                    StatusUpdatedAt = (updatedAt ?? "").Trim(),
                    News = news,
                    PromoVideo = promo
                };
            }
            catch { return null; }
        }

        private static PromoVideoInfo ParsePromoNode(object promoNode)
        {
            // The node is read through Json.Str with the same key-alias approach as the feed root.
            // Both URLs must pass CleanUrl, so non-https links are discarded. A node without any
            // usable video or poster returns null and is skipped by the caller.
            if (promoNode == null) return null;
            string video = CleanUrl(FirstNonEmpty(
                Json.Str(promoNode, "videoUrl"),
                Json.Str(promoNode, "video_url"),
                Json.Str(promoNode, "mp4"),
                Json.Str(promoNode, "src")));
            string poster = CleanUrl(FirstNonEmpty(
                Json.Str(promoNode, "posterUrl"),
                Json.Str(promoNode, "poster_url"),
                Json.Str(promoNode, "poster")));
            string article = CleanUrl(FirstNonEmpty(
                Json.Str(promoNode, "articleUrl"),
                Json.Str(promoNode, "article_url"),
                Json.Str(promoNode, "url"))) ?? NewsIndexUrl;
            string title = (Json.Str(promoNode, "title") ?? "").Trim();
            string date = (Json.Str(promoNode, "date") ?? "").Trim();
            if (string.IsNullOrEmpty(video) && string.IsNullOrEmpty(poster)) return null;
            return new PromoVideoInfo
            {
                VideoUrl = video ?? "",
                PosterUrl = poster ?? "",
                Title = title,
                Date = date,
                ArticleUrl = article
            };
        }

        // -------------------- 抓取（只讀官網，加逾時） --------------------

        public static async Task<OfficialSiteSnapshot> FetchSnapshotAsync(int timeoutMs = 8000)
        {
            // Both TLS versions are OR-ed into the process-wide ServicePointManager setting, which
            // affects every later connection in the process. One HttpClient is reused for all
            // requests, and its Timeout applies to each request separately.
            try
            {
                System.Net.ServicePointManager.SecurityProtocol |=
                    System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
                using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) })
                {
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("PeldeVo/2.0");

                    OfficialSiteSnapshot feedSnap = null;
                    // The feed gets its own budget of at most 2500 ms. For example, timeoutMs 8000
                    // gives 2500 and timeoutMs 1000 gives 1000, so a slow feed cannot delay the
                    // HTML fallback for the full timeout.
                    using (CancellationTokenSource feedCts = new CancellationTokenSource(Math.Min(timeoutMs, 2500)))
                    {
                        string feedText = await SafeGetStringAsync(client, LauncherFeedUrl, feedCts.Token).ConfigureAwait(false);
                        feedSnap = ParseLauncherFeedJson(feedText);
                    }

                    // The fast path is taken only when the feed alone fills every field. A single
                    // missing value, such as a poster-only promo, still triggers the full HTML
                    // scrape so the merge can fill the gap.
                    bool feedLooksCompleteForFastPath =
                        feedSnap != null
                        && feedSnap.IsConnected
                        && feedSnap.News != null
                        && feedSnap.News.Count > 0
                        && feedSnap.PromoVideo != null
                        && feedSnap.PromoVideo.HasVideo
                        && feedSnap.OnlinePlayersText != OfflineText
                        && feedSnap.LevelCapText != OfflineText
                        && feedSnap.ServerStatusText != OfflineText;

                    if (feedLooksCompleteForFastPath) return feedSnap;

                    // SafeGetStringAsync returns null instead of throwing. WhenAll therefore
                    // always completes normally, and reading Result afterwards does not block or
                    // rethrow.
                    Task<string> homeTask   = SafeGetStringAsync(client, HomeUrl, CancellationToken.None);
                    Task<string> newsTask   = SafeGetStringAsync(client, NewsIndexUrl, CancellationToken.None);
                    Task<string> statusTask = SafeGetStringAsync(client, StatusUrl, CancellationToken.None);
                    await Task.WhenAll(homeTask, newsTask, statusTask).ConfigureAwait(false);

                    string homeHtml   = homeTask.Result;
                    string newsHtml   = newsTask.Result;
                    string statusHtml = statusTask.Result;

                    // The status page alone is not enough. Without the home page, the news page
                    // and the feed, the offline snapshot with default announcements is returned.
                    if (string.IsNullOrWhiteSpace(homeHtml) && string.IsNullOrWhiteSpace(newsHtml) && feedSnap == null)
                        return CreateOfflineFallbackSnapshot();

                    OfficialSiteSnapshot htmlSnap = ParseHomeStatusAndNewsHtml(homeHtml, statusHtml, newsHtml);
                    // The feed is the primary source and HTML fills only the fields the feed left
                    // as OfflineText.
                    OfficialSiteSnapshot snap = MergeSnapshots(feedSnap, htmlSnap);

                    if (snap.News != null && snap.News.Count > 0)
                    {
                        NewsItem preferredVideoNews = FindPreferredVideoNews(snap.News);
                        // The article page is downloaded only when the preferred video news has an
                        // https URL and the current promo is not already complete, with both video
                        // and poster, for that same article. This avoids a redundant request when
                        // the feed or home page already matched.
                        if (preferredVideoNews != null && !string.IsNullOrEmpty(preferredVideoNews.Url)
                            && preferredVideoNews.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                            && !(snap.PromoVideo != null && snap.PromoVideo.HasVideo && snap.PromoVideo.HasPoster
                                && string.Equals(snap.PromoVideo.ArticleUrl, preferredVideoNews.Url, StringComparison.OrdinalIgnoreCase)))
                        {
                            string detailHtml = await SafeGetStringAsync(client, preferredVideoNews.Url, CancellationToken.None).ConfigureAwait(false);
                            PromoVideoInfo detailPromo = ParsePromoVideo(detailHtml, preferredVideoNews.Title, preferredVideoNews.Url, preferredVideoNews.Date);
                            // A detail result replaces the current promo only if it has a video,
                            // or if there was no promo at all. A poster-only detail therefore
                            // never overwrites an existing promo.
                            if (detailPromo != null && (detailPromo.HasVideo || snap.PromoVideo == null)) snap.PromoVideo = detailPromo;
                        }

                        if (snap.PromoVideo == null && snap.News.Count > 0)
                        {
                            // Up to three https news pages are fetched one after another.
                            // Non-https items are skipped without using up the budget. The first
                            // page yielding any promo, even one with only a poster, ends the
                            // search.
                            int checkedCount = 0;
                            foreach (NewsItem ni in snap.News)
                            {
                                if (checkedCount >= 3) break;
                                if (string.IsNullOrEmpty(ni.Url) || !ni.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) continue;
                                checkedCount++;
                                string d = await SafeGetStringAsync(client, ni.Url, CancellationToken.None).ConfigureAwait(false);
                                PromoVideoInfo pb = ParsePromoVideo(d, ni.Title, ni.Url, ni.Date);
                                if (pb != null) { snap.PromoVideo = pb; break; }
                            }
                        }
                    }

                    if (snap.News == null || snap.News.Count == 0)
                    {
                        // An empty news list is replaced by built-in default announcements, so the
                        // UI never shows an empty news panel.
                        snap.News = NewsAndReleaseNotesService.GetDefaultAnnouncements();
                    }

                    return snap;
                }
            }
            catch { return CreateOfflineFallbackSnapshot(); }
        }

        // -------------------- 下載影片到快取（只讀 https） --------------------

        public static async Task<string> EnsureMediaCachedAsync(string httpsUrl, int timeoutMs = 60000)
        {
            // Returns the local file path, or null for any failure. Only https URLs are accepted.
            if (string.IsNullOrWhiteSpace(httpsUrl)) return null;
            if (!httpsUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return null;

            string tmpPath = null;
            try
            {
                Uri uri = new Uri(httpsUrl);
                // The cache file name is the last path segment with invalid characters turned into
                // '_'. Two URLs ending in the same file name therefore share one cache entry, and
                // a URL path ending in "/" returns null.
                string fileName = Path.GetFileName(uri.AbsolutePath);
                if (string.IsNullOrWhiteSpace(fileName)) return null;
                foreach (char c in Path.GetInvalidFileNameChars()) fileName = fileName.Replace(c, '_');

                string dir = GetCacheDirectory();
                string targetPath = Path.Combine(dir, fileName);
                // An existing file larger than 1024 bytes counts as a complete download and is
                // reused without any network access. A smaller leftover file is downloaded again.
                if (File.Exists(targetPath) && new FileInfo(targetPath).Length > 1024L) return targetPath;

                // Data is written to a ".tmp" sibling and moved into place only after a complete
                // copy, so a partial download is never mistaken for the cached file.
                tmpPath = targetPath + ".tmp";
                System.Net.ServicePointManager.SecurityProtocol |=
                    System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
                using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) })
                {
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("PeldeVo/2.0");
                    // ResponseHeadersRead lets the body be streamed straight to disk instead of
                    // being buffered in memory first.
                    using (HttpResponseMessage resp = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                    {
                        if (!resp.IsSuccessStatusCode) { TryDeleteFile(tmpPath); return null; }
                        using (Stream src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (FileStream dst = File.Create(tmpPath))
                        {
                            await src.CopyToAsync(dst).ConfigureAwait(false);
                        }
                    }
                }

                // File.Move does not overwrite an existing file, so the old target (for example a
                // file of 1024 bytes or less) is deleted first.
                if (File.Exists(targetPath)) File.Delete(targetPath);
                File.Move(tmpPath, targetPath);
                return targetPath;
            }
            catch { TryDeleteFile(tmpPath); return null; }
        }

        // -------------------- 工具 --------------------

        private static OfficialSiteSnapshot CreateOfflineFallbackSnapshot()
        {
            // Every text field is OfflineText and ServerIsNormal is false. PromoVideo is left
            // unset and News is the built-in default list.
            return new OfficialSiteSnapshot
            {
                IsConnected = false,
                OnlinePlayersText = OfflineText,
                LevelCapText = OfflineText,
                ServerStatusText = OfflineText,
                ServerIsNormal = false,
                News = NewsAndReleaseNotesService.GetDefaultAnnouncements()
            };
        }

        private static OfficialSiteSnapshot MergeSnapshots(OfficialSiteSnapshot primary, OfficialSiteSnapshot fallback)
        {
            // When one side is null the other is returned unchanged, not copied. Otherwise each
            // text field takes primary unless it equals OfflineText.
            if (primary == null) return fallback;
            if (fallback == null) return primary;

            OfficialSiteSnapshot merged = new OfficialSiteSnapshot();
            merged.IsConnected = primary.IsConnected || fallback.IsConnected;
            merged.OnlinePlayersText = primary.OnlinePlayersText != OfflineText ? primary.OnlinePlayersText : fallback.OnlinePlayersText;
            merged.LevelCapText = primary.LevelCapText != OfflineText ? primary.LevelCapText : fallback.LevelCapText;
            merged.ServerStatusText = primary.ServerStatusText != OfflineText ? primary.ServerStatusText : fallback.ServerStatusText;
            // 主要來源有狀態文字時採用其正常旗標
            merged.ServerIsNormal = (primary.ServerStatusText != OfflineText) ? primary.ServerIsNormal : fallback.ServerIsNormal;
            // An empty StatusUpdatedAt on the primary side lets the fallback's timestamp through.
            merged.StatusUpdatedAt = !string.IsNullOrEmpty(primary.StatusUpdatedAt) ? primary.StatusUpdatedAt : fallback.StatusUpdatedAt;
            merged.News = MergeNewsItems(MaxNewsItems, primary.News, fallback.News);
            // The primary promo wins whenever it exists, even if it has only a poster.
            // FetchSnapshotAsync may later upgrade it from an article page.
            merged.PromoVideo = primary.PromoVideo ?? fallback.PromoVideo;
            return merged;
        }

        private static List<NewsItem> MergeNewsItems(int maxItems, params IEnumerable<NewsItem>[] lists)
        {
            // Items are keyed by "id:N" when the id is positive, otherwise by URL plus title,
            // compared case-insensitively. Earlier lists therefore win duplicates. For example, id
            // 5 in both lists is kept from the first. A maxItems of zero or below means no cap.
            List<NewsItem> merged = new List<NewsItem>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (lists == null) return merged;
            foreach (IEnumerable<NewsItem> seq in lists)
            {
                if (seq == null) continue;
                foreach (NewsItem item in seq)
                {
                    if (item == null) continue;
                    string key = item.Id > 0 ? ("id:" + item.Id) : ("url:" + item.Url + "|" + item.Title);
                    if (!seen.Add(key)) continue;
                    merged.Add(item);
                    // The method returns as soon as the cap is reached, so items from later lists
                    // are only used to fill remaining slots.
                    if (maxItems > 0 && merged.Count >= maxItems) return merged;
                }
            }
            return merged;
        }

        private static NewsItem FindPreferredVideoNews(List<NewsItem> news)
        {
            // Returns the first item, in list order, whose category mentions video or whose title
            // contains one of the three video-related words. Callers use null to mean "no such
            // item".
            if (news == null) return null;
            foreach (NewsItem item in news)
            {
                if (item == null) continue;
                if ((item.Category != null && item.Category.Contains("影片"))
                    || (item.Title != null && (item.Title.Contains("實機") || item.Title.Contains("影片") || item.Title.Contains("宣傳片"))))
                {
                    return item;
                }
            }
            return null;
        }

        private static string NormalizeLevelText(string raw)
        {
            // Examples: "80" gives "Lv.80", "lv 80" and "Lv.  80" also give "Lv.80", and other
            // text comes back trimmed but otherwise unchanged. Null or blank input is returned
            // as-is.
            if (string.IsNullOrWhiteSpace(raw)) return raw;
            string v = raw.Trim();
            if (Regex.IsMatch(v, @"^\d+$")) return "Lv." + v;
            Match m = Regex.Match(v, @"(?i)^Lv\.?\s*(\d+)$");
            if (m.Success) return "Lv." + m.Groups[1].Value;
            return v;
        }

        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null) return null;
            // Whitespace-only values are skipped, but the value returned is not trimmed, so
            // callers trim it themselves.
            foreach (string v in values) if (!string.IsNullOrWhiteSpace(v)) return v;
            return null;
        }

        private static void TryDeleteFile(string path)
        {
            // Any deletion error is swallowed, because this runs on failure paths that must not
            // throw again.
            if (string.IsNullOrEmpty(path)) return;
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        private static async Task<string> SafeGetStringAsync(HttpClient client, string url, CancellationToken ct)
        {
            // Non-success status codes, network errors, timeouts and cancellation all become null.
            // Callers use null to mean "page unavailable".
            try
            {
                using (HttpResponseMessage resp = await client.GetAsync(url, ct).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode) return null;
                    return await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch { return null; }
        }

        private static string MapTagToCategory(string tag)
        {
            // The checks run in order, so a tag containing both the update and maintenance words
            // maps to "update". The returned key is only passed to NewsItem.ResolveTagColor.
            if (string.IsNullOrEmpty(tag)) return "notice";
            if (tag.Contains("更新")) return "update";
            if (tag.Contains("維護") || tag.Contains("重要")) return "important";
            if (tag.Contains("活動") || tag.Contains("影片")) return "event";
            return "notice";
        }

        private static string CleanUrl(string raw)
        {
            // HTML entities are decoded first, so "&amp;" in an href becomes "&". Only absolute
            // https URLs and paths starting with "/" (resolved against HomeUrl) survive; http and
            // other relative forms give null.
            if (string.IsNullOrWhiteSpace(raw)) return null;
            string v = System.Net.WebUtility.HtmlDecode(raw).Trim();
            if (v.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                Uri uri;
                if (Uri.TryCreate(v, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps) return v;
                return null;
            }
            if (v.StartsWith("/", StringComparison.Ordinal))
            {
                Uri baseUri = new Uri(HomeUrl);
                Uri merged;
                if (Uri.TryCreate(baseUri, v, out merged) && merged.Scheme == Uri.UriSchemeHttps) return merged.AbsoluteUri;
            }
            return null;
        }

        private static string CleanText(string raw)
        {
            // Tags are stripped before decoding. Encoded angle brackets in the text therefore
            // become literal characters instead of being removed as tags.
            if (string.IsNullOrEmpty(raw)) return "";
            string t = HtmlTagRegex.Replace(raw, "");
            return System.Net.WebUtility.HtmlDecode(t).Trim();
        }

        // -------------------- Regex 定義 --------------------

        private static readonly Regex StatBoxRegex = new Regex(
            @"<div\s+class=""statbox""[^>]*>\s*<div\s+class=""num""[^>]*>(?<num>[^<]+)</div>\s*<div\s+class=""lbl""[^>]*>(?<lbl>[^<]+)</div>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Only the text inside each eyebrow div is captured. The online and level patterns below
        /// are then run against that cleaned text.
        /// </summary>
        private static readonly Regex HeroEyebrowRegex = new Regex(
            @"<div\b[^>]*\bclass=""[^""]*\bhero-eyebrow\b[^""]*""[^>]*>(?<text>.*?)</div>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// The online pattern has no IgnoreCase because it matches only CJK text and digits. It is
        /// also run against the whole home page as a last resort.
        /// </summary>
        private static readonly Regex HeroOnlineRegex   = new Regex(@"目前在線\s*(?<num>\d+)\s*人", RegexOptions.Compiled);
        private static readonly Regex HeroLevelCapRegex = new Regex(@"(?:上限|開放等級)\s*(?<lvl>Lv\.?\s*\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The label comes from the first &lt;span&gt; and the value from the following
        /// &lt;strong&gt; inside a strip-item div. Both may contain nested tags, which CleanText
        /// removes.
        /// </summary>
        private static readonly Regex StripItemRegex    = new Regex(
            @"<div\b[^>]*\bclass=""[^""]*\bstrip-item\b[^""]*""[^>]*>\s*<span[^>]*>(?<lbl>.*?)</span>\s*<strong[^>]*>(?<val>.*?)</strong>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        private static readonly Regex LevelTokenRegex   = new Regex(@"(?<lvl>Lv\.?\s*\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Each layout captures the same named groups (id, tag, title and date), which lets
        /// ParseNewsItems handle all three identically.
        /// </summary>
        private static readonly Regex NewsRowRegex = new Regex(
            @"<a\s+class=""nrow""\s+href=""(?<href>/news/(?<id>\d+))""[^>]*>\s*<span\s+class=""tag""[^>]*>(?<tag>[^<]*)</span>\s*<b>(?<title>.*?)</b>\s*<span\s+class=""ndate""[^>]*>(?<date>[^<]*)</span>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        private static readonly Regex NewsCardRegex = new Regex(
            @"<div\s+class=""card\s+shop-item""[^>]*>.*?<span\s+class=""tag""[^>]*>(?<tag>[^<]*)</span>\s*<a\s+href=""(?<href>/news/(?<id>\d+))""[^>]*><b>(?<title>.*?)</b></a>.*?<span\s+class=""muted""[^>]*>(?<date>[^<]*)</span>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// The tempered "(?:(?!&lt;/article&gt;).)*?" segments stop a match from crossing into the
        /// next article. The badge, date, heading and link must appear in exactly this order.
        /// </summary>
        private static readonly Regex NewsV3CardRegex = new Regex(
            @"<article\b[^>]*\bclass=""[^""]*\bnews-card\b[^""]*""[^>]*>(?:(?!</article>).)*?<span\s+class=""news-badge""[^>]*>(?<tag>[^<]*)</span>(?:(?!</article>).)*?<span\s+class=""news-date""[^>]*>(?<date>[^<]*)</span>(?:(?!</article>).)*?<h3[^>]*>(?<title>.*?)</h3>(?:(?!</article>).)*?<a\b[^>]*href=""(?<href>/news/(?<id>\d+))""[^>]*>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        private static readonly Regex HtmlVideoBlockRegex = new Regex(
            @"<video\b(?<attrs>[^>]*)>(?<body>.*?)</video>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        private static readonly Regex PosterAttrRegex  = new Regex(@"\bposter\s*=\s*[""'](?<poster>[^""']+)[""']", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The mp4 check sits inside the quoted value, so a URL with a query string after ".mp4"
        /// still matches.
        /// </summary>
        private static readonly Regex SourceSrcRegex   = new Regex(@"<source\b[^>]*?\bsrc\s*=\s*[""'](?<mp4>[^""']+\.mp4[^""']*)[""']", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex VideoSrcAttrRegex= new Regex(@"\bsrc\s*=\s*[""'](?<mp4>[^""']+\.mp4[^""']*)[""']", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex BracketTitleRegex= new Regex(@"《(?<name>[^》]{2,32})》", RegexOptions.Compiled);
        /// <summary>
        /// Matches "[video:mp4url]" with an optional "|posterurl" part before the closing bracket.
        /// </summary>
        private static readonly Regex BbVideoRegex     = new Regex(
            @"\[video:(?<mp4>https?://[^|\]]+\.mp4[^|\]]*)(?:\|(?<poster>https?://[^\]]+))?\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex UpdatedAtRegex    = new Regex(@"最後更新[：:]\s*([0-9\-:\s]+)", RegexOptions.Compiled);
        /// <summary>
        /// Reads the status cell of the gateway row. It allows one empty indicator span before the
        /// text, which is captured up to the next tag.
        /// </summary>
        private static readonly Regex GatewayStatusRegex= new Regex(@"<td>登入網關</td>\s*<td>(?:<span[^>]*></span>)?\s*([^<]+)</td>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// This is a simple tag stripper used by CleanText. A literal '&gt;' inside an attribute
        /// value ends the match early.
        /// </summary>
        private static readonly Regex HtmlTagRegex      = new Regex(@"<[^>]+>", RegexOptions.Compiled);
    }
}
