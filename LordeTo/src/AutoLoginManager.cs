/*
 * Keeps one saved phone number and password in a per-user file under ApplicationData, XOR-ed byte
 * by byte with a fixed key. SaveCredentials joins the two values with '|' and writes the file,
 * LoadCredentials reverses this, and ClearCredentials deletes it. Each method swallows every
 * exception, so failures show up only as a missing file or a result with null fields.
 */
using System;
using System.IO;
using System.Text;

namespace LordeTo
{
    /// <summary>
    /// 自动登录管理器 - 处理凭据的保存和读取
    /// </summary>
    public class AutoLoginManager
    {
        private static readonly string CredentialsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LordeTo", "user_pref.dat");

        // 简单混淆密钥
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("YOUR_OBFUSCATION_KEY");

        /// <summary>
        /// 保存登录凭据（已加密）
        /// </summary>
        public static void SaveCredentials(string phoneNumber, string password)
        {
            try
            {
                // 确保目录存在
                Directory.CreateDirectory(Path.GetDirectoryName(CredentialsPath));

                // 组合数据
                var data = $"{phoneNumber}|{password}";

                // 简单加密
                var encrypted = SimpleEncrypt(data);

                // 保存到文件
                File.WriteAllBytes(CredentialsPath, encrypted);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// 读取保存的登录凭据
        /// </summary>
        /// <returns>登录凭据，如果没有保存则手机号和密码均为 null</returns>
        public static LoginCredentials LoadCredentials()
        {
            try
            {
                if (!File.Exists(CredentialsPath))
                    return new LoginCredentials { phoneNumber = null, password = null };

                var encrypted = File.ReadAllBytes(CredentialsPath);
                var decrypted = SimpleDecrypt(encrypted);

                // Splitting into at most two parts cuts at the first '|', so a password containing
                // '|' comes back whole; data with no '|' yields one part and falls through to the
                // null result.
                var parts = decrypted.Split(new[] { '|' }, 2);
                if (parts.Length == 2)
                {
                    return new LoginCredentials
                    {
                        phoneNumber = parts[0],
                        password = parts[1]
                    };
                }
            }
            catch (Exception)
            {

            }

            // Reached for undecodable content and for any caught exception; callers get an object
            // with both fields null, never a null object.
            return new LoginCredentials { phoneNumber = null, password = null };
        }


        public class LoginCredentials
        {
            public string phoneNumber { get; set; }
            public string password { get; set; }
        }

        /// <summary>
        /// 清除保存的凭据
        /// </summary>
        public static void ClearCredentials()
        {
            try
            {
                if (File.Exists(CredentialsPath))
                {
                    File.Delete(CredentialsPath);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// 简单加密（XOR）
        /// 注意：这只是轻度混淆，不适合高安全性场景
        /// </summary>
        private static byte[] SimpleEncrypt(string text)
        {
            // The key repeats cyclically: byte i is XOR-ed with Key[i % Key.Length], so with a key
            // of length 4 byte 5 uses Key[1]. XOR-ing twice with the same byte restores the input,
            // which is why SimpleDecrypt mirrors this loop.
            var bytes = Encoding.UTF8.GetBytes(text);
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] ^= Key[i % Key.Length];
            }
            return bytes;
        }

        /// <summary>
        /// 简单解密
        /// </summary>
        private static string SimpleDecrypt(byte[] data)
        {
            // Changes the passed array in place before decoding it as UTF-8.
            for (int i = 0; i < data.Length; i++)
            {
                data[i] ^= Key[i % Key.Length];
            }
            return Encoding.UTF8.GetString(data);
        }
    }
}
