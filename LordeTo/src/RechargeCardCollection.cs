using System;
using System.Collections.ObjectModel;
using LordeTo.Models;

namespace LordeTo
{
    /// <summary>
    /// 一组四张充值卡。价格由服务器的价格配置（8003）填入；Type 和 Index 必须在 Price 之前设置，
    /// 因为只有 Price 的变化会重新计算均价。
    /// </summary>
    public class RechargeCardCollection : ObservableCollection<RechargeCardItem>
    {
        // 包月卡，价格键 "1"-"4"
        public static RechargeCardCollection CreateMonthlyCards()
        {
            return Create(1, "月卡", "季卡", "半年卡", "年卡");
        }

        // 计时卡，价格键 "5"-"8"，时长以小时计
        public static RechargeCardCollection CreatePointCards()
        {
            return Create(2, "100点", "300点", "500点", "1000点");
        }

        // 独享卡，价格键 "9"-"12"
        public static RechargeCardCollection CreateExclusiveCards()
        {
            return Create(3, "独享月卡", "独享季卡", "独享半年卡", "独享年卡");
        }

        private static RechargeCardCollection Create(int type, params string[] titles)
        {
            var cards = new RechargeCardCollection();
            for (int i = 0; i < titles.Length; i++)
            {
                cards.Add(new RechargeCardItem { Type = type, Index = i, Title = titles[i] });
            }
            return cards;
        }
    }

    /// <summary>
    /// RechargeWindow.RechargeRequested 的参数
    /// </summary>
    public class RechargeEventArgs : EventArgs
    {
        public RechargeEventArgs(int cardType, int cardIndex, decimal price, int rechargeType, string cardTitle, string cardDuration)
        {
            CardType = cardType;
            CardIndex = cardIndex;
            Price = price;
            RechargeType = rechargeType;
            CardTitle = cardTitle;
            CardDuration = cardDuration;
        }

        public int CardType { get; }
        public int CardIndex { get; }
        public decimal Price { get; }
        // 1 = 支付宝，2 = 微信
        public int RechargeType { get; }
        public string CardTitle { get; }
        public string CardDuration { get; }
    }

    /// <summary>
    /// 独享购买页的游戏名
    /// </summary>
    public class GameNameItem
    {
        public string GameName { get; set; }
        public bool IsSelected { get; set; }
    }

    /// <summary>
    /// 独享购买页的区服；ServerName 是 '*' 之前的显示名，ServerNameOriginal 是原始字符串（写入订单）
    /// </summary>
    public class GameServerItem
    {
        public string ServerName { get; set; }
        public string ServerNameOriginal { get; set; }
        public bool IsSelected { get; set; }
    }
}
