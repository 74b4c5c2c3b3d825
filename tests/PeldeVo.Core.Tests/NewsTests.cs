using System.Linq;
using PeldeVo.Core;
using Xunit;

namespace PeldeVo.Core.Tests
{
    /// <summary>News JSON, release notes, the what's-new check and the ticker text.</summary>
    public class NewsTests
    {
        /// <summary>News JSON into the ticker: fixed items first, then titled news with a positive id, joined by the ✦ separator.</summary>
        [Fact]
        public void NewsIntoTicker()
        {
            var news = NewsAndReleaseNotesService.LoadNewsFromJson(
                "[{\"id\":3,\"title\":\"改版\",\"category\":\"update\"},{\"id\":0,\"title\":\"置頂\"},{\"id\":4,\"title\":\" \"},{\"id\":5,\"title\":\"活動\",\"category\":\"event\",\"tagColor\":\"#123456\"}]");

            var items = NewsAndReleaseNotesService.GetMarqueeTickerItems(news);
            string text = NewsAndReleaseNotesService.FormatMarqueeTickerString(items);

            Assert.Equal(new[] { "welcome", "security", "status", "update", "event" }, items.Select(i => i.Category));
            Assert.Equal(("✦ 改版", "#3F9E6A"), (items[3].Text, items[3].Color));
            Assert.Equal("#123456", items[4].Color);
            Assert.Equal(5, text.Split(new[] { "   ✦   " }, System.StringSplitOptions.None).Length);
            Assert.EndsWith("港澳台專線（主線路）」直連，單機最高支援 10 開遊戲視窗。   ✦   ✦ 改版   ✦   ✦ 活動", text);
            Assert.Equal(3, NewsAndReleaseNotesService.GetMarqueeTickerItems().Count);
        }

        /// <summary>Missing fields get defaults, an empty tagColor falls back to the category colour, non-objects are skipped.</summary>
        [Fact]
        public void NewsDefaults()
        {
            var news = NewsAndReleaseNotesService.LoadNewsFromJson("[{\"title\":\"t\"},7,{\"id\":\"8\",\"category\":\"IMPORTANT\",\"tagColor\":\"\",\"url\":\"https://x/8\"}]");

            Assert.Equal(2, news.Count);
            Assert.Equal((0, "t", "", "notice", "#D4AF37", ""), (news[0].Id, news[0].Title, news[0].Date, news[0].Category, news[0].TagColor, news[0].Url));
            Assert.Equal((8, "#C8453D", "https://x/8"), (news[1].Id, news[1].TagColor, news[1].Url));
        }

        /// <summary>Anything but an array gives no news; a bad row stops the list but keeps the rows before it.</summary>
        [Theory]
        [InlineData("", 0)]
        [InlineData("not json", 0)]
        [InlineData("{\"id\":1}", 0)]
        [InlineData("[{\"id\":1},{\"id\":\"x\"},{\"id\":3}]", 1)]
        public void NewsFromBadJson(string json, int count)
        {
            Assert.Equal(count, NewsAndReleaseNotesService.LoadNewsFromJson(json).Count);
        }

        /// <summary>Both heading forms give version and date: "2.0.0 (date) title" and "[1.4.2] - date"; a leading v is dropped.</summary>
        [Theory]
        [InlineData("## 2.0.0 (2026-11-13) 全新官方登入器上線", "2.0.0", "2026-11-13", "2.0.0 (2026-11-13) 全新官方登入器上線")]
        [InlineData("## [1.4.2] - 2026-10-20", "1.4.2", "2026-10-20", "[1.4.2] - 2026-10-20")]
        [InlineData("  ## v1.3.0 2026-09-01 修正", "1.3.0", "2026-09-01", "v1.3.0 2026-09-01 修正")]
        [InlineData("## 1.0.0", "1.0.0", null, "1.0.0")]
        public void ReleaseNoteHeading(string heading, string version, string date, string title)
        {
            ReleaseNoteEntry e = Assert.Single(NewsAndReleaseNotesService.LoadReleaseNotesFromMarkdown(heading));

            Assert.Equal((version, date, title), (e.Version, e.Date, e.Title));
        }

        /// <summary>Each "## " heading opens an entry; only "- " and "* " lines become highlights; text before the first heading is dropped.</summary>
        [Fact]
        public void ReleaseNoteHighlights()
        {
            string md = "# 更新日誌\n- 前言\n## [2.0.0] - 2026-11-13\n- 新介面\n  * 影片播放  \n說明文字\n### 細節\n-無空格\n## 1.4.2 (2026-10-20)\n- 穩定性\n";

            var entries = NewsAndReleaseNotesService.LoadReleaseNotesFromMarkdown(md);

            Assert.Equal(new[] { "2.0.0", "1.4.2" }, entries.Select(e => e.Version));
            Assert.Equal(new[] { "新介面", "影片播放" }, entries[0].Highlights);
            Assert.Equal(new[] { "穩定性" }, entries[1].Highlights);
            Assert.Empty(NewsAndReleaseNotesService.LoadReleaseNotesFromMarkdown("  \n"));
        }

        /// <summary>What's new shows for no last-seen version or any different one, a leading v ignored.</summary>
        [Theory]
        [InlineData(null, "2.0.0", true)]
        [InlineData("", "2.0.0", true)]
        [InlineData("2.0.0", "2.0.0", false)]
        [InlineData("v2.0.0", "2.0.0", false)]
        [InlineData("1.4.2", "2.0.0", true)]
        [InlineData("2.1.0", "v2.1.0", false)]
        [InlineData("2.1.0", "2.0.0", true)]
        public void WhatsNew(string lastSeen, string current, bool show)
        {
            Assert.Equal(show, NewsAndReleaseNotesService.ShouldShowWhatsNew(lastSeen, current));
            if (current == NewsAndReleaseNotesService.CurrentLauncherVersion)
            {
                Assert.Equal(show, NewsAndReleaseNotesService.ShouldShowWhatsNew(lastSeen));
            }
        }
    }
}
