/*
 * Data holder with two string properties and no behaviour.
 */
using Newtonsoft.Json;

namespace LordeTo.Models
{
    public class GameServer
    {
        public string game_qu { get; set; }


        public string game_moshi { get; set; }


    }
}
