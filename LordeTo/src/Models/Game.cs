using Newtonsoft.Json;
using System.Collections.Generic;

namespace LordeTo.Models
{
    /// <summary>
    /// Game entry holding a name and an image URL.
    /// </summary>
    public class Game
    {
        public string name { get; set; }

        public string imageUrl { get; set; }
    }

    public class GameList
    {
        public List<Game> games { get; set; }

        /// <summary>
        /// Server entries are left untyped.
        /// </summary>
        public List<object> servers { get; set; }

        /// <summary>
        /// The settings section (dnsProxy), carried over untyped when the file is rewritten.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object settings { get; set; }
    }
}
