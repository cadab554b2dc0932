/*
 * Posts text to the Slack incoming webhook URL from SlackSettings. The public PostMessage formats
 * the text with the client id and an optional address line. The middle overload wraps the result
 * in a Payload with the client id as username and a fixed channel. The last overload serializes
 * that to JSON and sends it as a form field, optionally through a proxy read from
 * ProxySettings.Json. Errors from the post are swallowed, so callers never see a failure.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ExtensionsCore
{
    public class SlackService
    {
        private const string SlackChannelName = "loggin";

        private readonly Encoding _encoding = new UTF8Encoding();
        private readonly Uri _uri;

        public SlackService(SlackSettings settings)
        {
            Settings = settings;
            // new Uri throws if Hook is null or not an absolute URI, so a bad setting fails
            // construction.
            _uri = new Uri(settings.Hook);
            UseProxy = settings.UseProxySettings;
            ClientId = settings.ClientId;
        }

        private bool UseProxy { get; }

        private string ClientId { get; }

        private SlackSettings Settings { get; }

        public void PostMessage(string postMessage, string address = "")
        {
            // With ClientId "Unkown" and text "disk full", the result is "> `Unkown` \n ```disk
            // full```": a quote line with the id in inline code, followed by the text in a code
            // block.
            var message = $"> `{ClientId}` \n ```{postMessage}```";

            if (!string.IsNullOrEmpty(address)) message = address + "\n" + message;
            PostMessage(message, ClientId, SlackChannelName);
        }


        private void PostMessage(string text, string username = null, string channel = null)
        {
            var payload = new Payload
            {
                Channel = channel,
                Username = username,
                Text = text
            };

            PostMessage(payload);
        }


        private void PostMessage(Payload payload)
        {
            var payloadJson = JsonConvert.SerializeObject(payload);

            using (var client = new WebClient())
            {
                var data = new NameValueCollection();
                data["payload"] = payloadJson;

                if (UseProxy)
                {
                    // The proxy file is read on every post, relative to the current directory.
                    // When the file is missing the result is null and no proxy is set.
                    var proxySettings = LoadFromFile<ProxySettings>("ProxySettings.Json");
                    if (proxySettings != null)
                        if (string.IsNullOrEmpty(proxySettings.UserName))
                            client.Proxy = new WebProxy(proxySettings.Url, true);

                        else
                            client.Proxy = new WebProxy(proxySettings.Url, false, null, new
                                NetworkCredential(proxySettings.UserName, proxySettings.Password));
                }

                try
                {
                    // UploadValues throws on a failed or non-success request, and the empty catch
                    // discards that.
                    var response = client.UploadValues(_uri, "POST", data);

                    var responseText = _encoding.GetString(response);
                }
                catch
                {
                }
            }
        }

        private T LoadFromFile<T>(string filePath)
        {
            if (!File.Exists(filePath))
                return default(T);

            var dataObject = File.ReadAllText(filePath);
            var loadedObject = Deserialize<T>(dataObject);
            return loadedObject;
        }

        private T Deserialize<T>(string dataString)
        {
            // Text starting with "{" is parsed through JObject. Anything else, including text with
            // leading whitespace, goes straight to DeserializeObject.
            if (!dataString.StartsWith("{"))
            {
                var result = JsonConvert.DeserializeObject<T>(dataString);
                return result;
            }

            var jobject = JObject.Parse(dataString);
            return jobject.ToObject<T>();
        }

        private string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj, Formatting.Indented,
                new JsonSerializerSettings
                {
                    DateFormatHandling = DateFormatHandling.IsoDateFormat,
                    DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind
                });
        }
    }

    /// <summary>
    /// The JsonProperty names give the serialized payload the lowercase keys channel, username and
    /// text.
    /// </summary>
    internal class Payload
    {
        [JsonProperty("channel")]
        public string Channel { get; set; }

        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }
    }

    internal class ProxySettings
    {
        public string Url { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }
    }
}
