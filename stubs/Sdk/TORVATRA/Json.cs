// Stand-in for the TORVATRA.Unity SDK's JSON mapper: handed on to LitJson.
namespace TORVATRA.Unity.Json
{
    public static class JsonMapper
    {
        public static T ToObject<T>(string json)
        {
            return LitJson.JsonMapper.ToObject<T>(json);
        }

        public static string ToJson(object obj)
        {
            return LitJson.JsonMapper.ToJson(obj);
        }
    }
}
