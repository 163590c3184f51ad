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

    public class SerializationOptions
    {
        public bool Indent { get; set; }
    }

    public interface IJsonService
    {
        string SerializeObject(object value);

        string SerializeObject(object value, SerializationOptions options);
    }

    public class JsonService : IJsonService
    {
        public string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public string SerializeObject(object value, SerializationOptions options)
        {
            return JsonConvert.SerializeObject(value, options?.Indent == true ? Formatting.Indented : Formatting.None);
        }
    }
}
