/*
 * An image of a send job given as JSON instead of a data URL: base64 data with its mime type, or
 * a URL to download it from.
 */
using Newtonsoft.Json;

namespace AutoTalk.Models
{
    public class InlineImagePayload
    {
        [JsonProperty("mime")]
        public string Mime { get; set; }

        [JsonProperty("data")]
        public string Data { get; set; }

        [JsonProperty("download_url")]
        public string DownloadUrl { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
