/*
 * Lets RestSharp return JSON bodies as dynamic Json.NET objects: Deserialize ignores T and the
 * three settings and parses the raw content with JsonConvert.
 */
using Newtonsoft.Json;
using RestSharp.Deserializers;
using System.Dynamic;
using IRestResponse = RestSharp.IRestResponse;

namespace SQLBackupMaster.Plugin.OneDrive.Utility
{
    public class DynamicJsonDeserializer : IDeserializer
    {
        public string RootElement { get; set; }

        public string Namespace { get; set; }

        public string DateFormat { get; set; }

        public T Deserialize<T>(IRestResponse response)
        {
            dynamic value = JsonConvert.DeserializeObject<object>(response.Content);
            return value;
        }
    }
}
