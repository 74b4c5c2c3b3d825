/*
 * Checks how OfficialSiteService turns the launcher JSON feed and the site's home, status and
 * /news HTML into an OfficialSiteSnapshot. The snapshot holds the online count, level cap, gateway
 * status, news items and a promo video. Each test passes hand-built markup or JSON straight to one
 * static parse method, so no network is used. The Row and Card helpers build the two news layouts
 * the parser reads. Every expected URL is rooted at Site, which shows that relative and refused
 * links are resolved against that origin, and Offline is the text any field falls back to when
 * nothing usable is found.
 */
using System.Linq;
using System.Text;
using PeldeVo.Core;
using Xunit;

namespace PeldeVo.Core.Tests
{
    /// <summary>Official site: launcher feed, home/status/news pages and the promo video pick.</summary>
    public class OfficialSiteTests
    {
        /// <summary>
        /// Relative news, video and poster URLs in the expectations are joined to this origin.
        /// Links that are not https fall back to paths under it.
        /// </summary>
        private const string Site = "https://www.gamesite.example";
        /// <summary>
        /// Expected wherever a value cannot be found, for the online count, level cap and server
        /// status alike; the parser must produce exactly this string.
        /// </summary>
        private const string Offline = "暫無法連線官網";

        /// <summary>The home page snapshot: stat boxes, gateway status, news and the promo video of the video article.</summary>
        [Fact]
        public void HomePageSnapshot()
        {
            // Each stat box pairs a num div with a lbl label. The 在線人數 box's 120 gets " 人"
            // appended, and the second box keeps its Lv.80 text unchanged. Row 2 is tagged 影片 and
            // carries the title later expected on the promo video.
            string home = "<div class=\"statbox\"><div class=\"num\">120</div><div class=\"lbl\">在線人數</div></div>"
                + "<div class=\"statbox\"><div class=\"num\">Lv.80</div><div class=\"lbl\">開放等級</div></div>"
                + Row(1, "更新", "例行更新") + Row(2, "影片", "《深海巡航》實機影片")
                + "<div class=\"promo-card\"><video controls poster=\"/img/p.jpg\"><source src=\"/v/promo.mp4\" type=\"video/mp4\"></video></div>";
            // The status page supplies StatusUpdatedAt from the 最後更新 line, and the 登入網關 row's 正常
            // becomes the full 正常開放 text.
            string status = "<p>最後更新：2026-01-02 03:04</p><table><tr><td>登入網關</td><td><span class=\"dot\"></span> 正常</td></tr></table>";

            // No /news list is passed, so the news come only from the two home rows.
            OfficialSiteSnapshot s = OfficialSiteService.ParseHomeStatusAndNewsHtml(home, status, null);

            Assert.True(s.IsConnected);
            Assert.Equal(("120 人", "Lv.80", "正常開放", true, "2026-01-02 03:04"), (s.OnlinePlayersText, s.LevelCapText, s.ServerStatusText, s.ServerIsNormal, s.StatusUpdatedAt));
            Assert.Equal(new[] { 1, 2 }, s.News.Select(n => n.Id));
            // Row 1 shows the colour for the 更新 tag and its href /news/1 resolved against Site.
            // Its date is the one Row builds: 2026-01-0 followed by the id.
            Assert.Equal(("例行更新", "2026-01-01", "更新", "#3F9E6A", Site + "/news/1"), (s.News[0].Title, s.News[0].Date, s.News[0].Category, s.News[0].TagColor, s.News[0].Url));
            // Both the promo-card's relative source and its relative poster are made absolute.
            Assert.Equal((Site + "/v/promo.mp4", Site + "/img/p.jpg"), (s.PromoVideo.VideoUrl, s.PromoVideo.PosterUrl));
            // The promo title and article link come from the 影片 news row, not from the video
            // markup.
            Assert.Equal(("《深海巡航》實機影片", Site + "/news/2"), (s.PromoVideo.Title, s.PromoVideo.ArticleUrl));
        }

        /// <summary>The launcher feed: field aliases, units, Lv form, https-only URLs, row dedupe and the first promo with a video.</summary>
        [Fact]
        public void LauncherFeed()
        {
            // Keys arrive in mixed spellings (onlinePlayers, level_cap, promo_videos), and value
            // types vary: 120 is a number while "80" is a string.
            string json = "{\"onlinePlayers\":120,\"level_cap\":\"80\",\"serverStatus\":\"正常\",\"statusUpdatedAt\":\" 2026-01-01 10:00 \","
                + "\"news\":[{\"id\":5,\"title\":\" 維護公告 \",\"category\":\"維護\",\"publishedAt\":\"2026-01-01\",\"url\":\"http://evil.example/x\"},"
                + "{\"id\":5,\"title\":\"dup\"},{\"title\":\"無編號\",\"tag\":\"活動\",\"url\":\"/news/x\",\"summary\":\"摘要\"},{\"id\":0,\"title\":\"\"},7],"
                + "\"promo_videos\":[{\"poster\":\"https://cdn.example/p.jpg\"},{\"mp4\":\"https://cdn.example/v.mp4\",\"title\":\"t\"}]}";

            OfficialSiteSnapshot s = OfficialSiteService.ParseLauncherFeedJson(json);

            // 120 becomes "120 人", "80" becomes "Lv.80", 正常 expands to 正常開放, and the padded
            // timestamp is trimmed.
            Assert.Equal((true, "120 人", "Lv.80", "正常開放", true, "2026-01-01 10:00"), (s.IsConnected, s.OnlinePlayersText, s.LevelCapText, s.ServerStatusText, s.ServerIsNormal, s.StatusUpdatedAt));
            // Of five news entries only two survive. The repeated id 5 is dropped, the entry with
            // id 0 and an empty title is dropped, and the bare number 7 is not an object.
            Assert.Equal(2, s.News.Count);
            // The first entry's http URL is refused, so its link falls back to /news/5 on Site.
            // Its padded title is trimmed, and 維護 maps to #C8453D.
            Assert.Equal(("維護公告", "2026-01-01", "#C8453D", Site + "/news/5"), (s.News[0].Title, s.News[0].Date, s.News[0].TagColor, s.News[0].Url));
            // The entry without an id is kept. Its tag key gives 活動 and #3D7FC4, its relative url
            // is joined to Site, and summary fills Content.
            Assert.Equal(("#3D7FC4", Site + "/news/x", "摘要"), (s.News[1].TagColor, s.News[1].Url, s.News[1].Content));
            // The first promo has only a poster and is skipped. The second supplies the video but
            // has no poster, so PosterUrl is empty, and with no article link ArticleUrl falls back
            // to Site/news.
            Assert.Equal(("https://cdn.example/v.mp4", "", "t", Site + "/news"), (s.PromoVideo.VideoUrl, s.PromoVideo.PosterUrl, s.PromoVideo.Title, s.PromoVideo.ArticleUrl));
        }

        /// <summary>A feed that is empty, broken, ok:false or carries only updatedAt is no feed.</summary>
        [Theory]
        [InlineData("")]
        [InlineData("not json")]
        [InlineData("{}")]
        [InlineData("{\"ok\":false,\"online\":\"5\"}")]
        [InlineData("{\"updatedAt\":\"2026-01-01\",\"news\":[{\"id\":0}]}")]
        public void FeedWithoutContentIsNull(string json)
        {
            // Null, not an empty snapshot, signals no feed. ok:false rejects even a feed that
            // carries data, and updatedAt plus an id-0 news entry do not count as content.
            Assert.Null(OfficialSiteService.ParseLauncherFeedJson(json));
        }

        /// <summary>Status text wins over the gateway flag; an explicit serverIsNormal or isConnected is trusted.</summary>
        [Theory]
        [InlineData("{\"gateway_online\":false}", "維護中", false, true)]
        [InlineData("{\"gatewayOnline\":true}", "正常開放", true, true)]
        [InlineData("{\"status\":\"維護\",\"gateway_online\":true}", "維護", false, true)]
        [InlineData("{\"status\":\"維護\",\"isNormal\":true,\"isConnected\":false}", "維護", true, false)]
        [InlineData("{\"ok\":\"no\",\"online\":\"9人\"}", Offline, false, true)]
        public void FeedStatus(string json, string status, bool normal, bool connected)
        {
            OfficialSiteSnapshot s = OfficialSiteService.ParseLauncherFeedJson(json);

            // gateway_online false alone yields 維護中 and not normal, while a 維護 status overrides
            // gateway_online true. An explicit isNormal true and isConnected false are taken as
            // given. ok as the string "no" is not a rejection, so the snapshot exists and is
            // connected, with Offline status.
            Assert.Equal((status, normal, connected), (s.ServerStatusText, s.ServerIsNormal, s.IsConnected));
        }

        /// <summary>Without stat boxes, online count and level cap come from the hero line, strip items or page text.</summary>
        [Theory]
        [InlineData("<div class=\"hero-eyebrow x\">目前在線 35 人 · 上限 Lv 90</div>", "35 人", "Lv.90")]
        [InlineData("<p>目前在線 7 人</p><div class=\"strip-item\"><span>等級上限</span><strong><b>Lv.70</b></strong></div>", "7 人", "Lv.70")]
        [InlineData("<div class=\"strip-item\"><span>伺服器</span><strong>Lv.1</strong></div><div class=\"strip-item\"><span>等級</span><strong>滿級</strong></div>", Offline, "滿級")]
        [InlineData("<p>本季開放等級 lv60</p>", Offline, "Lv.60")]
        [InlineData("<div class=\"statbox\"><div class=\"num\">88人</div><div class=\"lbl\">在線人數</div></div>", "88人", Offline)]
        public void StatFallbacks(string home, string online, string level)
        {
            // Only home HTML is passed, with no status page or news list.
            OfficialSiteSnapshot s = OfficialSiteService.ParseHomeAndStatusHtml(home);

            // The hero-eyebrow div matches despite an extra class, and a strip-item's value is
            // read through nested tags. A strip labelled 伺服器 is ignored, while 等級 keeps its non-Lv
            // value 滿級. Lower-case lv60 in page text becomes Lv.60. A stat-box value already
            // ending in 人 gets no second unit.
            Assert.Equal((online, level), (s.OnlinePlayersText, s.LevelCapText));
        }

        /// <summary>The gateway row decides the status; without it a reachable site counts as open; a status page alone is not connected.</summary>
        [Theory]
        [InlineData("<p>x</p>", "<td>登入網關</td><td>維護中</td>", true, "維護中", false)]
        [InlineData("<p>x</p>", "<td>登入網關</td><td>開放</td>", true, "開放", true)]
        [InlineData("<p>x</p>", "<p>no table</p>", true, "正常開放", true)]
        [InlineData(null, "<td>登入網關</td><td>正常</td>", false, "正常開放", true)]
        [InlineData(null, "<p>no table</p>", false, Offline, false)]
        public void GatewayStatus(string home, string status, bool connected, string text, bool normal)
        {
            OfficialSiteSnapshot s = OfficialSiteService.ParseHomeStatusAndNewsHtml(home, status, null);

            // Any home HTML makes the snapshot connected. In the gateway cell, 維護中 is not normal,
            // 開放 is kept as written and normal, and 正常 expands to 正常開放. Without a gateway row a
            // reachable home counts as open, while a status page with no home leaves IsConnected
            // false.
            Assert.Equal((connected, text, normal), (s.IsConnected, s.ServerStatusText, s.ServerIsNormal));
        }

        /// <summary>Home news come first and win on a repeated id; the /news list fills up to 8 items.</summary>
        [Fact]
        public void NewsMergedFromHomeAndList()
        {
            var list = new StringBuilder();
            // Builds eleven list cards with ids 2 to 12. The date suffix is i % 10, so id 10 gets
            // 2026-02-00 and ids 11 and 12 repeat 01 and 02; the 8-item cap keeps those out of the
            // result.
            for (int i = 2; i <= 12; i++)
            {
                list.Append("<article class=\"news-card\"><span class=\"news-badge\">活動</span><span class=\"news-date\">2026-02-0" + (i % 10) + "</span>"
                    + "<h3>列表" + i + "</h3><a class=\"more\" href=\"/news/" + i + "\">more</a></article>");
            }

            // Passes home rows 1 and 2 plus the list, with no status page.
            OfficialSiteSnapshot s = OfficialSiteService.ParseHomeStatusAndNewsHtml(Row(1, "", "首頁一") + Row(2, "重要", "首頁二"), null, list.ToString());

            // Home rows come first and list id 2 loses to home row 2. Ids 3 to 8 then fill the
            // remaining six of eight slots.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7, 8 }, s.News.Select(n => n.Id));
            // The surviving id 2 is the home row, whose 重要 tag maps to #C8453D.
            Assert.Equal(("首頁二", "#C8453D"), (s.News[1].Title, s.News[1].TagColor));
            // An empty tag becomes category 公告 with #D4AF37.
            Assert.Equal(("公告", "#D4AF37"), (s.News[0].Category, s.News[0].TagColor));
            Assert.Equal(("列表3", "活動", "2026-02-03", "#3D7FC4"), (s.News[2].Title, s.News[2].Category, s.News[2].Date, s.News[2].TagColor));
            // Neither input has a video, so no promo is produced.
            Assert.Null(s.PromoVideo);
        }

        /// <summary>The shop-item card layout is read too; a repeated id keeps its first row.</summary>
        [Fact]
        public void NewsShopCards()
        {
            // Two cards share id 4, and the second one, titled 重複, must be dropped.
            string html = Card(4, "更新", "卡片四") + Card(4, "活動", "重複") + Card(6, "維護", "卡片六");

            var news = OfficialSiteService.ParseNewsItems(html);

            Assert.Equal(new[] { "卡片四", "卡片六" }, news.Select(n => n.Title));
            // Card dates are 2026-03-0 followed by the id. The href inside the card is joined to
            // Site, and 維護 maps to #C8453D.
            Assert.Equal(("2026-03-04", Site + "/news/6", "#C8453D"), (news[0].Date, news[1].Url, news[1].TagColor));
        }

        /// <summary>A promo-card video beats the hero background video even with controls; only .mp4 sources count and relative URLs become absolute.</summary>
        [Fact]
        public void PromoCardBeatsHeroBackground()
        {
            // The hero background video comes first and has controls, yet the promo-card video
            // must win. Within the promo card, the webm source is passed over for the later mp4.
            string html = "<div class=\"hero-media\"><video autoplay muted controls poster=\"/img/bg.jpg\"><source src=\"/v/bg.mp4\"></video></div>"
                + "<div class=\"promo-card\"><video poster=\"https://www.gamesite.example/img/p.jpg\"><source src=\"/v/promo.webm\"><source src=\"/v/promo.mp4\"></video></div>";

            // Title and date are passed through, and the null article URL falls back to Site/news.
            PromoVideoInfo p = OfficialSiteService.ParsePromoVideo(html, "t", null, "2026-01-01");

            Assert.Equal((Site + "/v/promo.mp4", Site + "/img/p.jpg", Site + "/news"), (p.VideoUrl, p.PosterUrl, p.ArticleUrl));
            Assert.Equal(("t", "2026-01-01"), (p.Title, p.Date));
        }

        /// <summary>Equal candidates keep the first; the 《》 title hint near a video adds 40, controls 30, an external host 10.</summary>
        [Theory]
        [InlineData("www.gamesite.example/b.mp4\"", "", "a.mp4")]
        [InlineData("www.gamesite.example/b.mp4\"", "《深海巡航》實機影片", "b.mp4")]
        [InlineData("www.gamesite.example/b.mp4\" controls", "", "b.mp4")]
        [InlineData("cdn.example/b.mp4\"", "", "b.mp4")]
        [InlineData("cdn.example/b.mp4\"", "《其他》", "a.mp4")]
        public void PromoScoring(string videoB, string title, string expected)
        {
            // 250 spaces keep video a far from the 深海巡航 text after video b, so only b is near that
            // hint, while 其他 sits right after a.
            string pad = new string(' ', 250);
            // videoB is spliced into the src attribute. Each case closes the attribute with its
            // own quote and may add a controls attribute.
            string html = "<div><video src=\"https://www.gamesite.example/a.mp4\"></video><p>其他</p>" + pad + "</div>"
                + "<div><video src=\"https://" + videoB + "></video><p>深海巡航</p></div>";

            PromoVideoInfo p = OfficialSiteService.ParsePromoVideo(html, title);

            // Equal scores keep a. The 《深海巡航》 title hint near b adds 40, controls on b add 30, and
            // an external host adds 10. With 《其他》 the hint's 40 goes to a and beats b's 10.
            Assert.EndsWith("/" + expected, p.VideoUrl);
        }

        /// <summary>BB-code video is used only without a video tag; non-https URLs are dropped; no media gives null.</summary>
        [Theory]
        [InlineData("[video:https://cdn.example/a.mp4|https://cdn.example/a.jpg]", "https://cdn.example/a.mp4", "https://cdn.example/a.jpg")]
        [InlineData("[video:https://cdn.example/a.mp4|https://cdn.example/a.jpg]<video src=\"/b.mp4\"></video>", Site + "/b.mp4", "")]
        [InlineData("[video:http://cdn.example/a.mp4]", null, null)]
        [InlineData("<video src=\"http://cdn.example/a.mp4\"></video>", null, null)]
        [InlineData("<p>none</p>", null, null)]
        [InlineData(" ", null, null)]
        public void PromoBbCodeAndNone(string html, string video, string poster)
        {
            // Called with the HTML alone.
            PromoVideoInfo p = OfficialSiteService.ParsePromoVideo(html);

            // The [video:url|poster] form gives both URLs. When a video tag is present the tag
            // wins, and its missing poster gives an empty string. http URLs in either form leave
            // nothing usable, so the result is null, as it is for no media or blank input.
            Assert.Equal((video, poster), (p?.VideoUrl, p?.PosterUrl));
        }

        private static string Row(int id, string tag, string title)
        {
            // Builds a home news row dated 2026-01-0 followed by the id, so ids must stay below 10
            // to give a valid date.
            return "<a class=\"nrow\" href=\"/news/" + id + "\"><span class=\"tag\">" + tag + "</span><b>" + title + "</b><span class=\"ndate\">2026-01-0" + id + "</span></a>";
        }

        private static string Card(int id, string tag, string title)
        {
            // Builds a shop-item card whose 2026-03-0 date follows the same one-digit id rule.
            return "<div class=\"card shop-item\"><span class=\"tag\">" + tag + "</span><a href=\"/news/" + id + "\"><b>" + title + "</b></a><span class=\"muted\">2026-03-0" + id + "</span></div>";
        }
    }
}
