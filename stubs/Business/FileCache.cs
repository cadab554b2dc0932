// Stand-in for the outside business library (not available from any registry): the JSON text and
// file helpers that the service calls, backed by Newtonsoft.Json.
using Newtonsoft.Json;

namespace ALDANIX.Business
{
    public static class FileCache
    {
        public static string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj, JSON.SerializerSettings);
        }

        public static T Deserialize<T>(string text)
        {
            return JsonConvert.DeserializeObject<T>(text, JSON.SerializerSettings);
        }

        public static T LoadFromFile<T>(string path)
        {
            return File.Exists(path) ? Deserialize<T>(File.ReadAllText(path)) : default;
        }
    }

    public static class JSON
    {
        public static JsonSerializerSettings SerializerSettings { get; } = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            DateFormatHandling = DateFormatHandling.IsoDateFormat
        };

        public static void DumpToFile(string path, object obj)
        {
            File.WriteAllText(path, FileCache.Serialize(obj));
        }
    }

    public class Response<T1, T2>
    {
        public Response(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }

        public T1 Item1 { get; }
        public T2 Item2 { get; }
    }

    public class OfflineException : Exception
    {
        public OfflineException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
