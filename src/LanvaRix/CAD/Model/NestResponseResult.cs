using Newtonsoft.Json;

namespace LanvaRix.CAD.Model
{
    /// <summary>
    /// The service's answer: {"status":0,"msg":"","data":...}. Any status but 0 is a refusal with msg.
    /// JavaScriptSerializer matches the names without regard to case, Newtonsoft by the attributes.
    /// </summary>
    public class NestResponseResult<T>
    {
        [JsonProperty("status")]
        public int Status { get; set; }
        [JsonProperty("msg")]
        public string Msg { get; set; }
        [JsonProperty("data")]
        public T Data { get; set; }

        [JsonIgnore]
        public bool Success { get { return Status == 0; } }
    }
}
