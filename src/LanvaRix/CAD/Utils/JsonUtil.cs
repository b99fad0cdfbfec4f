using System.Web.Script.Serialization;

namespace LanvaRix.CAD.Utils
{
    public class JsonUtil
    {
        public static T Parse<T>(string jsonStr)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Malformed JSON throws here rather than producing default(T).
            return serializer.Deserialize<T>(jsonStr);
        }
    }
}
