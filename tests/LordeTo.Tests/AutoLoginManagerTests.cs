using System;
using System.IO;
using Xunit;

namespace LordeTo.Tests
{
    public class AutoLoginManagerTests
    {
        private static string CredentialsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LordeTo", "user_pref.dat");

        [Fact]
        public void SavedCredentialsLoadBackAndClear()
        {
            AutoLoginManager.SaveCredentials("13800000000", "pa|ss密码");
            Assert.StartsWith(TestFolders.Root, CredentialsPath);
            Assert.True(File.Exists(CredentialsPath));

            var loaded = AutoLoginManager.LoadCredentials();
            Assert.Equal("13800000000", loaded.phoneNumber);
            Assert.Equal("pa|ss密码", loaded.password);

            AutoLoginManager.ClearCredentials();
            Assert.Null(AutoLoginManager.LoadCredentials().phoneNumber);
        }

        [Fact]
        public void MalformedFileGivesNoCredentials()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CredentialsPath));
            File.WriteAllBytes(CredentialsPath, new byte[0]);

            var loaded = AutoLoginManager.LoadCredentials();
            Assert.Null(loaded.phoneNumber);
            Assert.Null(loaded.password);
            AutoLoginManager.ClearCredentials();
        }
    }
}
