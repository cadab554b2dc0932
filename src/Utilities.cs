/*
 * Reshapes JSON with Newtonsoft.Json. FlattenJson turns nested JSON into dotted-path keys with
 * string values. CreateDictionary reserialises an object with the shared serializer settings and
 * camel-cases its property names through JObjectExtension. AppPath finds the running assembly's
 * folder.
 */
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ExtensionsCore
{
    public static class Utilities
    {        
        /// <summary>
        /// Keeps only tokens with no children (values, empty objects, empty arrays) and keys each
        /// one by its path, with every dotted segment capitalised. Example: {"a":{"b":1,"c":[2]}}
        /// gives "A.B"="1" and "A.C[0]"="2". Keys ignore case, so paths that match ignoring case
        /// make Add throw.
        /// </summary>
        public static Dictionary<string, string> FlattenJson(object json)
        {
            JObject source = JObject.Parse(json.ToString());

            var properties = source.Descendants().Where(p => p.Count() == 0)
                .Aggregate(new Dictionary<string, string>(), (properties, jToken) =>
                {
                    string propertyPath = GetPathKey(jToken);
                    properties.Add(propertyPath, jToken.ToString());
                    return properties;
                });

            Dictionary<string, string> dict = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var item in properties)
            {
                dict.Add(item.Key, item.Value);
            }

            return dict;
        }

        /// <summary>
        /// Round-trips through the shared serializer settings before camel-casing, so those
        /// settings shape the result.
        /// </summary>
        public static JObject CreateDictionary(object json)
        {
            JObject target = JObject.FromObject(json);
            string serialized = JsonConvert.SerializeObject(target, ALDANIX.Business.JSON.SerializerSettings);
            return JObject.Parse(serialized).ToCamelCase();
        }
        static string GetPathKey(JToken jToken)
        {
            var pathKey = jToken.Path;
            var arrPath = pathKey.Split('.');
            var list = new List<string>();
            foreach (var item in arrPath)
            {
                var pre = item.Substring(0, 1).ToUpper();
                var suf = item.Substring(1);
                list.Add(pre + suf);
            }

            return string.Join(".", list.ToArray());
        }

        public static string AppPath
        {
            get
            {
                // LocalPath turns the CodeBase URI into a file-system path before the directory is
                // taken.
                string appPath = System.IO.Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);

                // to get rid of file:/// path for Linux. also done for Kestrel compatibility
            if (appPath.StartsWith(@"file:\"))
            {
                appPath = appPath.Substring(6);
            }
            return appPath;
        }
        }
    }

    public static class JObjectExtension
    {
        /// <summary>
        /// Lowers the first character of each name invariantly and recurses into objects and
        /// arrays; other values are deep-cloned, so the result shares no tokens with the original.
        /// Example: "URL" becomes "uRL". Names that collide after lowering keep the last value.
        /// </summary>
        public static JObject ToCamelCase(this JObject original)
        {
            JObject newOne = new JObject();
            foreach (var item in original.Properties())
            {
                var name = ToCamelCaseString(item.Name);
                newOne[name] = ToCamelCaseJToken(item.Value);
            }

            return newOne;
        }

        static JToken ToCamelCaseJToken(this JToken original)
        {
            switch (original.Type)
            {
                case JTokenType.Object:
                    return ((JObject)original).ToCamelCase();
                case JTokenType.Array:
                    return new JArray(((JArray)original).Select(x => ToCamelCaseJToken(x)));
            }
            return original.DeepClone();
        }

        static string ToCamelCaseString(this string str)
        {
            return string.IsNullOrEmpty(str) ? str : char.ToLowerInvariant(str[0]).ToString() + str.Substring(1);
        }
    }
}
