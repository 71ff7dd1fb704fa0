/*
 * A send job as the server hands it over the socket: the friends to send to, whether to send to
 * self first, the message, the images (data URLs or inline image payloads as JSON strings) and
 * the attached files, and how images are ordered and grouped.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AutoTalk.Models
{
    public class SendJob
    {
        [JsonProperty("targets")]
        public List<string> Targets { get; set; } = new List<string>();

        [JsonProperty("to_self")]
        public bool ToSelf { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("images")]
        public List<string> Images { get; set; } = new List<string>();

        [JsonProperty("files")]
        public List<AttachedFile> Files { get; set; } = new List<AttachedFile>();

        [JsonProperty("image_first")]
        public bool ImageFirst { get; set; }

        [JsonProperty("bundle")]
        public bool Bundle { get; set; } = true;
    }
}
