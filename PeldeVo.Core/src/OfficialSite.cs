/*
 * Holds plain data for the launcher's first screen: site statistics as display text, server state
 * flags, news and promo video details, with placeholder defaults until they are filled in.
 */
using System.Collections.Generic;

namespace PeldeVo.Core
{
    /// <summary>首頁宣傳影片資訊</summary>
    public sealed class PromoVideoInfo
    {
        /// <summary>
        /// Both flags are derived from the URLs, so they are false for the empty defaults and for
        /// null.
        /// </summary>
        public bool HasVideo { get { return !string.IsNullOrEmpty(VideoUrl); } }
        public bool HasPoster { get { return !string.IsNullOrEmpty(PosterUrl); } }
        public string VideoUrl { get; set; } = "";
        public string PosterUrl { get; set; } = "";
        public string Title { get; set; } = "";
        public string Date { get; set; } = "";
        public string ArticleUrl { get; set; } = "https://www.belrator.example/news";
        public string CachedPosterPath { get; set; } = "";
        public string CachedVideoPath { get; set; } = "";
    }

    /// <summary>
    /// 登入器首屏官方網站資訊的資料容器：
    /// 線上人數 / 等級上限 / 伺服器狀態 / 公告 / 宣傳影片。
    /// </summary>
    public sealed class OfficialSiteSnapshot
    {
        public string OnlinePlayersText { get; set; } = "讀取中...";
        public string LevelCapText { get; set; } = "讀取中...";
        public string ServerStatusText { get; set; } = "讀取中...";
        public string StatusUpdatedAt { get; set; } = "";
        public bool IsConnected { get; set; }
        public bool ServerIsNormal { get; set; }
        public List<NewsItem> News { get; set; } = new List<NewsItem>();
        /// <summary>
        /// PromoVideo has no initializer and stays null until assigned, unlike News, which starts
        /// as an empty list.
        /// </summary>
        public PromoVideoInfo PromoVideo { get; set; }
    }
}
