using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace HawkeyeAIBridge.Services
{
    // One file's hit line numbers, as expand_context receives them
    public class FileHitRequest
    {
        [JsonPropertyName("File")]
        public string? File { get; set; }

        [JsonPropertyName("Lines")]
        public List<int>? Lines { get; set; }
    }
}
