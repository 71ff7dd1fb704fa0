/*
 * What resume.json keeps of an unfinished job: the job and the index of the next target to try.
 * An empty ResumeData has no job.
 */
using Newtonsoft.Json;

namespace AutoTalk.Models
{
    public class ResumeData
    {
        [JsonProperty("job")]
        public SendJob Job { get; set; }

        [JsonProperty("next_index")]
        public int NextIndex { get; set; }
    }
}
