/*
 * GameNode and ExclusiveNode are data shapes for Newtonsoft.Json, with node name and IP bound to
 * jd_name and jd_ip.
 */
using Newtonsoft.Json;

namespace LordeTo.Models
{

    public class GameNode
    {
        [JsonProperty("jd_name")]
        public string jd_name { get; set; }
        [JsonProperty("jd_ip")]
        public string jd_ip { get; set; }


        /// <summary>
        /// Delay and IsExclusive are never read from or written to JSON, so a deserialized node
        /// starts at Delay -1 and IsExclusive false until other code sets them.
        /// </summary>
        [JsonIgnore]
        public long Delay { get; set; } = -1;
        [JsonIgnore]
        public bool IsExclusive { get; set; } = false;
    }



    public class ExclusiveNode
    {
        public string jd_time { get; set; }
        [JsonProperty("jd_name")]
        public string jd_name { get; set; }
        public string jd_luo { get; set; }
        [JsonProperty("game_name")]
        public string game_name { get; set; }
        [JsonProperty("game_qu")]
        public string game_qu { get; set; }
        [JsonProperty("jd_ip")]
        public string jd_ip { get; set; }
        public string jd_port { get; set; }
        public string jd_url { get; set; }
        [JsonProperty("end_time")]
        public string end_time { get; set; }
    }
}
