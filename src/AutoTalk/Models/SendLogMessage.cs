/*
 * The result of sending to one target, reported to the server after each target.
 */
using System;
using Newtonsoft.Json;

namespace AutoTalk.Models
{
    public class SendLogMessage
    {
        [JsonProperty("friend_name")]
        public string FriendName { get; set; }

        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("reason")]
        public string Reason { get; set; }

        [JsonProperty("sent_at")]
        public DateTime SentAt { get; set; }
    }
}
