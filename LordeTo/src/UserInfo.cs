/*
 * Holds a user's profile as read from JSON, where each snake_case key is bound to a property
 * through JsonProperty and every value, times included, stays a string.
 */
using Newtonsoft.Json;
using System;

namespace LordeTo
{
    public class UserInfo
    {
        [JsonProperty("user_id")]
        public string PhoneNumber { get; set; }

        [JsonProperty("user_name")]
        public string UserName { get; set; }

        [JsonProperty("user_ban")]
        public string BanStatus { get; set; }

        [JsonProperty("ss_time")]
        public string ExpiryTimeString { get; set; }

        [JsonProperty("dk_time")]
        public string DkTime { get; set; }

        [JsonProperty("dj_time")]
        public string DjTime { get; set; }

        [JsonProperty("user_ps")]
        public string UserPs { get; set; }


        [JsonProperty("user_tx")]
        public string AvatarUrl { get; set; }

        /// <summary>
        /// Returns null instead of throwing when json is malformed or null; the JSON text "null"
        /// also yields null.
        /// </summary>
        public static UserInfo FromJson(string json)
        {
            try
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<UserInfo>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
