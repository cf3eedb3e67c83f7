using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LordeTo.Tests
{
    public class RechargeCardCollectionTests
    {
        [Fact]
        public void EachFactoryGivesFourCardsWhoseAverageFollowsThePrice()
        {
            var monthly = RechargeCardCollection.CreateMonthlyCards();
            var points = RechargeCardCollection.CreatePointCards();
            var exclusive = RechargeCardCollection.CreateExclusiveCards();

            Assert.Equal(new[] { 1, 1, 1, 1 }, monthly.Select(c => c.Type));
            Assert.Equal(new[] { 2, 2, 2, 2 }, points.Select(c => c.Type));
            Assert.Equal(new[] { 3, 3, 3, 3 }, exclusive.Select(c => c.Type));
            Assert.Equal(new[] { 0, 1, 2, 3 }, exclusive.Select(c => c.Index));

            monthly[3].Price = 120m;
            Assert.Equal(10m, monthly[3].AveragePrice);
            exclusive[1].Price = 90m;
            Assert.Equal(30m, exclusive[1].AveragePrice);

            points[0].Duration = "24小时";
            points[0].Price = 48m;
            Assert.Equal(2m, points[0].AveragePrice);
        }

        [Fact]
        public void PriceConfigBonusIsReadFromTheMinusThreeField()
        {
            var data = new Dictionary<string, object>
            {
                ["1"] = JObject.Parse("{\"-1\":\"30\",\"-2\":\"30\",\"-3\":\"送3天\"}"),
                ["2"] = JObject.Parse("{\"-1\":\"80\",\"-2\":\"90\"}"),
                ["mode"] = 3
            };

            Assert.Equal("送3天", TcpClientHandler.GetBonusDaysFromData(data, "1"));
            Assert.Equal("", TcpClientHandler.GetBonusDaysFromData(data, "2"));
            Assert.Equal("", TcpClientHandler.GetBonusDaysFromData(data, "mode"));
            Assert.Equal("", TcpClientHandler.GetBonusDaysFromData(data, "12"));
        }
    }
}
