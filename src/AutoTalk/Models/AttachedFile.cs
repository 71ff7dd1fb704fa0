/*
 * A file attached to a send job: a local path, or a URL to download it from, and its name.
 */
using Newtonsoft.Json;

namespace AutoTalk.Models
{
    public class AttachedFile
    {
        [JsonProperty("local_path")]
        public string LocalPath { get; set; }

        [JsonProperty("download_url")]
        public string DownloadUrl { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("file_name")]
        public string FileName { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
