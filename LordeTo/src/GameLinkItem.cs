namespace LordeTo
{
    /// <summary>
    /// 游戏页的工具链接（来自30031的 game_zx）
    /// </summary>
    public class GameLinkItem
    {
        public string Title { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// "url"、"more" 或 "toolbox"
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// 工具箱中的工具ID，例如 "otp"、"screenshot"
        /// </summary>
        public string Tool { get; set; }
        public int IconId { get; set; }
        public bool RequirePaid { get; set; }
    }

    /// <summary>
    /// 底部轮播广告
    /// </summary>
    public class AdItem
    {
        public string ImagePath { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
    }
}
