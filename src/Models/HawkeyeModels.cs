/*
 * Plain data classes that System.Text.Json fills from the Hawkeye service's JSON replies: the
 * editor list, the group list, and two forms of search result. Each reply class carries the same
 * Files, Message and Version fields next to its own payload list. Every list property starts as an
 * empty list, so a reply that lacks that key still gives an empty list rather than null. The
 * search handler reads HawkeyeSearchResponse hits by File, Line and Result, and the group handler
 * reads each group's Mask and Name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HawkeyeAIBridge.Models
{
    // Hawkeye Response Models
    // Response listing the configured editors
    public class HawkeyeEditorsResponse
    {
        /// <summary>
        /// JsonPropertyName pins each property to the exact key name in the reply, whatever naming
        /// policy the serializer options may set.
        /// </summary>
        [JsonPropertyName("Editors")]
        public List<HawkeyeEditor> Editors { get; set; } = new();

        [JsonPropertyName("Files")]
        public int Files { get; set; }

        [JsonPropertyName("Message")]
        public string? Message { get; set; }

        [JsonPropertyName("Version")]
        public string? Version { get; set; }
    }

    public class HawkeyeEditor
    {
        [JsonPropertyName("Path")]
        public string? Path { get; set; }

        [JsonPropertyName("Parms")]
        public List<string> Parms { get; set; } = new();

        [JsonPropertyName("CustomIcon")]
        public string? CustomIcon { get; set; }

        /// <summary>
        /// Name is computed from Path and skipped by the serializer: a Path of "editor.exe" yields
        /// "editor", and a null Path gives null.
        /// </summary>
        [JsonIgnore]
        public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);
    }

    // Response listing the indexed groups
    public class HawkeyeGroupsResponse
    {
        [JsonPropertyName("Files")]
        public int Files { get; set; }

        [JsonPropertyName("Message")]
        public string? Message { get; set; }

        [JsonPropertyName("Version")]
        public string? Version { get; set; }

        [JsonPropertyName("Groups")]
        public List<HawkeyeGroup> Groups { get; set; } = new();
    }

    public class HawkeyeGroup
    {
        /// <summary>
        /// Mask is kept as a string; GroupToolHandler parses it as an integer only to sort groups.
        /// </summary>
        [JsonPropertyName("Mask")]
        public string? Mask { get; set; }

        [JsonPropertyName("Name")]
        public string? Name { get; set; }
    }

    // Hawkeye Search Response
    public class HawkeyeSearchResponse
    {
        [JsonPropertyName("Files")]
        public int Files { get; set; }

        [JsonPropertyName("Message")]
        public string? Message { get; set; }

        [JsonPropertyName("Total")]
        public int Total { get; set; }

        [JsonPropertyName("Version")]
        public string? Version { get; set; }

        [JsonPropertyName("FoundHits")]
        public List<HawkeyeHit> FoundHits { get; set; } = new();
    }

    /// <summary>
    /// One hit is one matching line: the file it came from, its line number and the line's text in
    /// Result.
    /// </summary>
    public class HawkeyeHit
    {
        [JsonPropertyName("File")]
        public string? File { get; set; }

        [JsonPropertyName("Line")]
        public int Line { get; set; }

        [JsonPropertyName("Result")]
        public string? Result { get; set; }
    }

    // Search response with line numbers only per file
    public class HawkeyeMinimalSearchResponse
    {
        [JsonPropertyName("Files")]
        public int Files { get; set; }

        [JsonPropertyName("Message")]
        public string? Message { get; set; }

        [JsonPropertyName("Total")]
        public int Total { get; set; }

        [JsonPropertyName("Version")]
        public string? Version { get; set; }

        [JsonPropertyName("FoundHits")]
        public List<HawkeyeMinimalHit> FoundHits { get; set; } = new();
    }

    /// <summary>
    /// Unlike HawkeyeHit, this gathers all matching line numbers of one file into Lines and carries
    /// no line text.
    /// </summary>
    public class HawkeyeMinimalHit
    {
        [JsonPropertyName("File")]
        public string? File { get; set; }

        [JsonPropertyName("Lines")]
        public List<int> Lines { get; set; } = new();
    }
}
