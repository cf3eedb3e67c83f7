using Xunit;

namespace LordeTo.Tests
{
    public class UserInfoTests
    {
        [Fact]
        public void FromJsonMapsTheServerKeysAndRefusesMalformedText()
        {
            var info = UserInfo.FromJson("{\"user_id\":\"13800000000\",\"user_name\":\"张三\",\"ss_time\":\"1767225600\",\"dk_time\":\"0\",\"user_tx\":\"http://127.0.0.1/a.png\"}");
            Assert.Equal("13800000000", info.PhoneNumber);
            Assert.Equal("张三", info.UserName);
            Assert.Equal("1767225600", info.ExpiryTimeString);
            Assert.Equal("0", info.DkTime);
            Assert.Equal("http://127.0.0.1/a.png", info.AvatarUrl);

            Assert.Null(UserInfo.FromJson("{not json"));
        }
    }
}
