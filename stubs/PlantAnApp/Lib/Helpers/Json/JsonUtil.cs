// Stand-in for the application framework's JSON helpers (PlantAnApp), on Newtonsoft.Json.
using Newtonsoft.Json;

namespace PlantAnApp.Lib.Helpers.Json
{
    public static class JsonUtil
    {
        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static string SerializeObject(object value, bool indented)
        {
            return JsonConvert.SerializeObject(value, indented ? Formatting.Indented : Formatting.None);
        }
    }

    public interface IJsonService
    {
        string SerializeObject(object value);
    }

    public class JsonService : IJsonService
    {
        public string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
