/*
 * Keeps one shared Amazon S3 client in static state and pairs a template string with its data.
 */
using Amazon.S3;
using Newtonsoft.Json;
using System.Net.Http;

namespace ExtensionsCore
{
    public static class Common
    {
        /// <summary>
        /// Null until assigned; all callers share this one client.
        /// </summary>
        public static IAmazonS3 AWS { get; set; }

    }
    public class Rootobject
    {
        public string Template { get; set; }
        public Dataobject DataObject { get; set; }
        public Rootobject()
        {
        }
    }
}
