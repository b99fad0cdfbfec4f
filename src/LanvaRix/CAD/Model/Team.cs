/*
 * Team record read from JSON with Newtonsoft; IsAdmin and IsLastEnroll arrive as integers, not
 * booleans.
 */
using Newtonsoft.Json;
namespace LanvaRix.CAD.Model
{
    public class Team
    {
        [JsonProperty("id")]
        public int ID { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("code")]
        public string Code { get; set; }
        [JsonProperty("isAdmin")]
        public int IsAdmin { get; set; }
        [JsonProperty("isLastEnroll")]
        public int IsLastEnroll { get; set; }
    }
}
