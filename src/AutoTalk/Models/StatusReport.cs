/*
 * The sender's state as reported to the server: "idle" or "sending", the program version and the
 * counts of the current job.
 */
using Newtonsoft.Json;

namespace AutoTalk.Models
{
    public class StatusReport
    {
        [JsonProperty("state")]
        public string State { get; set; } = "idle";

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("sent")]
        public int Sent { get; set; }

        [JsonProperty("failed")]
        public int Failed { get; set; }

        [JsonProperty("total")]
        public int Total { get; set; }
    }
}
