/*
 * Plain data classes that System.Text.Json fills from the Hawkeye server's JSON replies, using the
 * exact property names given in each attribute. There are four reply shapes: editors, groups, full
 * search and minimal search. Each one also carries a file count, a message and a version string.
 * The search replies hold their hits in one of two forms: one entry per matching line, or one
 * entry per file with all its matching line numbers. Each list property starts as an empty list,
 * so a reply that leaves out that key still gives callers a list they can enumerate.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace HawkeyeAIBridge.Models
{
    public class HawkeyeEditorsResponse
    {
        [JsonPropertyName("Files")]
        public int Files { get; set; }

        [JsonPropertyName("Message")]
        public string Message { get; set; }

        [JsonPropertyName("Version")]
        public string Version { get; set; }

        /// <summary>
        /// Stays an empty list when the JSON has no "Editors" key, because the deserializer only
        /// calls the setter for keys that are present.
        /// </summary>
        [JsonPropertyName("Editors")]
        public List<HawkeyeEditor> Editors { get; set; } = new();
    }

    public class HawkeyeEditor
    {
        [JsonPropertyName("CustomIcon")]
        public string CustomIcon { get; set; }

        /// <summary>
        /// Derived from Path and never read from or written to JSON; for example, a Path of
        /// "C:\tools\edit.exe" gives "edit", and a null Path gives null.
        /// </summary>
        [JsonIgnore]
        public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);

        [JsonPropertyName("Parms")]
        public List<string> Parms { get; set; } = new();

        [JsonPropertyName("Path")]
        public string Path { get; set; }
    }

    public class HawkeyeGroupsResponse
    {
        [JsonPropertyName("Files")]
        public int Files { get; set; }

        /// <summary>
        /// SearchToolHandler and GroupToolHandler test this list for null as well as for emptiness,
        /// because an explicit JSON null replaces the empty default.
        /// </summary>
        [JsonPropertyName("Groups")]
        public List<HawkeyeGroup> Groups { get; set; } = new();

        [JsonPropertyName("Message")]
        public string Message { get; set; }

        [JsonPropertyName("Version")]
        public string Version { get; set; }
    }

    public class HawkeyeGroup
    {
        [JsonPropertyName("Mask")]
        public string Mask { get; set; }

        [JsonPropertyName("Name")]
        public string Name { get; set; }
    }

    public class HawkeyeSearchResponse
    {
        [JsonPropertyName("Files")]
        public int Files { get; set; }

        [JsonPropertyName("FoundHits")]
        public List<HawkeyeHit> FoundHits { get; set; } = new();

        [JsonPropertyName("Message")]
        public string Message { get; set; }

        [JsonPropertyName("Total")]
        public int Total { get; set; }

        [JsonPropertyName("Version")]
        public string Version { get; set; }
    }

    public class HawkeyeHit
    {
        [JsonPropertyName("File")]
        public string File { get; set; }

        /// <summary>
        /// One hit per matching line; Result holds the text of that line.
        /// </summary>
        [JsonPropertyName("Line")]
        public int Line { get; set; }

        [JsonPropertyName("Result")]
        public string Result { get; set; }
    }

    public class HawkeyeMinimalSearchResponse
    {
        [JsonPropertyName("Files")]
        public int Files { get; set; }

        [JsonPropertyName("FoundHits")]
        public List<HawkeyeMinimalHit> FoundHits { get; set; } = new();

        [JsonPropertyName("Message")]
        public string Message { get; set; }

        [JsonPropertyName("Total")]
        public int Total { get; set; }

        [JsonPropertyName("Version")]
        public string Version { get; set; }
    }

    public class HawkeyeMinimalHit
    {
        [JsonPropertyName("File")]
        public string File { get; set; }

        /// <summary>
        /// Gathers every matching line number for one file in a single entry, unlike HawkeyeHit,
        /// which repeats File for each line.
        /// </summary>
        [JsonPropertyName("Lines")]
        public List<int> Lines { get; set; } = new();
    }
}
