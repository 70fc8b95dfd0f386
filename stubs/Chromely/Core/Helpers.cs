// Stand-in for Chromely.Core.Helpers: reading a page request line and writing a response line.
using Chromely.Core.Network;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Chromely.Core.Helpers
{
    public static class ChromelyRequestJson
    {
        /// <summary>
        /// Reads {"id":…,"url":…,"postData":…}; PostData is the postData token (its ToString() is
        /// the JSON text, or the plain text of a string), RawJson the whole line.
        /// </summary>
        public static IChromelyRequest Parse(string requestLine)
        {
            var json = JObject.Parse(requestLine);
            var postData = json["postData"];
            return new ChromelyRequest(
                json["id"]?.ToString(),
                json["url"]?.ToString(),
                postData == null || postData.Type == JTokenType.Null ? null : postData,
                requestLine);
        }

        public static string Serialize(IChromelyResponse response)
        {
            return JsonConvert.SerializeObject(response, Formatting.None);
        }
    }
}
