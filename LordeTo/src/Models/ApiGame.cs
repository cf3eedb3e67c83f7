/*
 * Six string properties with no behaviour; each stays null until something assigns it.
 */
namespace LordeTo.Models
{
    public class ApiGame
    {
        public string cd { get; set; }
        public string image { get; set; }
        public string title { get; set; }
        public string alias { get; set; }
        public string d { get; set; }
        public string cate { get; set; }
    }
}
