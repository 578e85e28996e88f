/*
 * Turns Hawkeye group lists and search results into Markdown text for an AI, and reads local files
 * to show code excerpts and outlines. GroupToolHandler and SearchToolHandler share one
 * HawkeyeClient for server calls. The search paths always ask the server for 50 hits and then
 * limit how many they display. SearchInFiles and GetFileOutline skip the server and read files
 * from disk on a thread-pool thread. Public methods catch their own exceptions and return them as
 * message strings, so callers always get text back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HawkeyeAIBridge.Models;

namespace HawkeyeAIBridge.Tools
{
    /// <summary>
    /// Handles group-related Hawkeye operations
    /// </summary>
    public class GroupToolHandler
    {
        /// <summary>
        /// The only data source; every public method of this class goes through its GetGroups call.
        /// </summary>
        private readonly HawkeyeClient _hawkeyeClient;

        public GroupToolHandler(HawkeyeClient hawkeyeClient)
        {
            _hawkeyeClient = hawkeyeClient;
        }

        /// <summary>
        /// Gets all available groups and returns a formatted string for the AI
        /// </summary>
        public async Task<string> GetGroupsFormatted()
        {
            try
            {
                var response = await _hawkeyeClient.GetGroups();
                
                // A null response, a null list and an empty list all produce the same message.
                if (response?.Groups == null || !response.Groups.Any())
                {
                    return "❌ No groups found. Make sure Hawkeye is configured.";
                }

                var sb = new StringBuilder();
                sb.AppendLine($"**Available Hawkeye Groups** ({response.Groups.Count} total)");
                sb.AppendLine($"*Indexing {response.Files} files*\n");
                sb.AppendLine("|   Mask | Group Name |");
                sb.AppendLine("|--------|-----------|");
                
                // Numeric masks sort in ascending numeric order; masks that fail to parse get
                // int.MaxValue and sort last, keeping their server order because OrderBy is
                // stable. For example, "10", "abc", "2" become 2, 10, abc.
                foreach (var group in response.Groups.OrderBy(g => int.TryParse(g.Mask, out int m) ? m : int.MaxValue))
                {
                    // Left-aligns the mask in 4 characters and the name in 25; longer values are
                    // not cut, so they widen their row.
                    sb.AppendLine($"| `{group.Mask,-4}` | {group.Name,-25} |");
                }
                
                sb.AppendLine("\n💡 **Use `show_group_selector` to open the interactive group chooser.**");
                
                return sb.ToString();
            }
            catch (Exception ex)
            {
                return $"❌ Error fetching groups: {ex.Message}";
            }
        }

        /// <summary>
        /// Gets group list for the group selector window (raw data)
        /// </summary>
        public async Task<List<(string Mask, string Name)>> GetGroups()
        {
            try
            {
                var response = await _hawkeyeClient.GetGroups();
                // Returns groups in server order, unsorted; a null response or a null list gives
                // an empty list.
                return response?.Groups?.Select(g => (g.Mask, g.Name)).ToList() ?? new List<(string, string)>();
            }
            catch
            {
                // Any failure gives the same empty list as "no groups", so callers cannot tell the
                // two apart.
                return new List<(string, string)>();
            }
        }
    }

    /// <summary>
    /// Handles search-related Hawkeye operations
    /// </summary>
    public class SearchToolHandler
    {
        private readonly HawkeyeClient _hawkeyeClient;
        /// <summary>
        /// Holds the most recent SearchHawkeye response, even a null or empty one; AutoSearch does
        /// not update it.
        /// </summary>
        private HawkeyeSearchResponse? _lastSearchResults;

        public SearchToolHandler(HawkeyeClient hawkeyeClient)
        {
            _hawkeyeClient = hawkeyeClient;
        }

        /// <summary>
        /// Performs a Hawkeye search and returns formatted results
        /// </summary>
        public async Task<string> SearchHawkeye(
            string query, 
            List<string>? groupMasks = null, 
            int maxResults = 20)
        {
            try
            {
                // Whitespace-only queries are rejected before the server is called.
                if (string.IsNullOrWhiteSpace(query))
                {
                    return "Search query is empty. Please provide a search term.";
                }

                // Always requests 50 hits; maxResults only controls how many are displayed in
                // FormatSearchResults.
                var results = await _hawkeyeClient.Search(query, groupMasks, 50);
                _lastSearchResults = results;

                if (results?.FoundHits == null || !results.FoundHits.Any())
                {
                    // FormatGroupFilter's text follows the closing quote directly, with no space
                    // between them.
                    return $"No results found for '{query}'{FormatGroupFilter(groupMasks)}";
                }

                return FormatSearchResults(query, results, maxResults, groupMasks);
            }
            catch (Exception ex)
            {
                return $"Search error: {ex.Message}";
            }
        }

        /// <summary>
        /// Auto-searches based on the user's message with selected groups
        /// </summary>
        public async Task<string> AutoSearch(
            string userMessage,
            List<string> selectedGroupMasks,
            bool deepAnalyze = false)
        {
            try
            {
                // Extract potential search terms from user message
                string searchTerms = ExtractSearchTerms(userMessage);
                
                // Catches the null that ExtractSearchTerms returns when the message has no words.
                // The terms are checked before the groups, so a termless message reports that even
                // when no groups are selected.
                if (string.IsNullOrEmpty(searchTerms))
                {
                    return "[Auto-Search] No searchable terms detected in your message.";
                }

                if (selectedGroupMasks == null || !selectedGroupMasks.Any())
                {
                    return "[Auto-Search] No groups selected. Enable groups in the selector.";
                }

                var results = await _hawkeyeClient.Search(searchTerms, selectedGroupMasks, 50);

                if (results?.FoundHits == null || !results.FoundHits.Any())
                {
                    return $"[Auto-Search] No matches for '{searchTerms}' in selected groups.";
                }

                // Build context for the AI
                var output = new StringBuilder();
                output.AppendLine($"**Hawkeye Auto-Search** for \"{searchTerms}\"");
                // The hit count is the number of hits returned, capped by the 50 requested, while
                // Files is the server's own count.
                output.AppendLine($"Found **{results.FoundHits.Count}** hits in **{results.Files}** files\n");

                // Get unique files
                var uniqueFiles = results.FoundHits.Select(h => h.File).Distinct().ToList();
                
                // List matched files
                output.AppendLine("**Matching files:**");
                foreach (var file in uniqueFiles.Take(15))
                {
                    // Rescans every hit for each listed file; this is cheap because at most 50
                    // hits come back.
                    var hitsInFile = results.FoundHits.Count(h => h.File == file);
                    var shortPath = ShortenPath(file);
                    output.AppendLine($"- `{shortPath}` ({hitsInFile} match{(hitsInFile > 1 ? "es" : "")})");
                }

                if (deepAnalyze && uniqueFiles.Any())
                {
                    // Deep analysis: include file contents
                    output.AppendLine("\n**Deep Analysis:**");
                    // Reads the first 5 distinct files from local disk with 3 context lines;
                    // server paths that don't exist on this machine show up as "File not found"
                    // lines.
                    var fileContents = await SearchInFiles(searchTerms, uniqueFiles.Take(5).ToList());
                    output.AppendLine(fileContents);
                }
                else
                {
                    output.AppendLine("\nUse `search_in_files` tool to dive deeper into specific files.");
                }

                return output.ToString();
            }
            catch (Exception ex)
            {
                return $"[Auto-Search Error] {ex.Message}";
            }
        }

        /// <summary>
        /// Searches within specific files and returns code excerpts
        /// </summary>
        public async Task<string> SearchInFiles(string query, List<string> filePaths, int contextLines = 3)
        {
            // Runs the synchronous file reads on the thread pool; the inner try turns any failure
            // into the returned text.
            return await Task.Run(() =>
            {
                try
                {
                    // A null list throws here and is reported through the outer catch.
                    if (!filePaths.Any())
                        return "No files specified for search.";

                    var sb = new StringBuilder();
                    sb.AppendLine($"**Searching for \"{query}\" in {filePaths.Count} files**\n");

                    int totalMatches = 0;

                    foreach (var filePath in filePaths)
                    {
                        // Missing files are noted and skipped, and add nothing to the total.
                        if (!System.IO.File.Exists(filePath))
                        {
                            sb.AppendLine($"⚠️ File not found: {ShortenPath(filePath)}");
                            continue;
                        }

                        try
                        {
                            // Loads the whole file into memory before scanning it.
                            var lines = System.IO.File.ReadAllLines(filePath);
                            var matches = FindMatches(lines, query, contextLines);

                            if (matches.Any())
                            {
                                // Counts every context window, including those beyond the three
                                // shown below.
                                totalMatches += matches.Count;
                                var shortPath = ShortenPath(filePath);
                                
                                sb.AppendLine($"**{shortPath}** - {matches.Count} match{(matches.Count > 1 ? "es" : "")}");
                                
                                foreach (var match in matches.Take(3)) // Limit matches per file
                                {
                                    sb.AppendLine($"  *Lines {match.StartLine}-{match.EndLine}:*");
                                    sb.AppendLine($"  ```");
                                    foreach (var l in match.CodeLines)
                                    {
                                        sb.AppendLine($"  {l}");
                                    }
                                    sb.AppendLine($"  ```");
                                }
                                
                                // Only the number of hidden windows is reported, not their line
                                // ranges.
                                if (matches.Count > 3)
                                {
                                    sb.AppendLine($"  ... and {matches.Count - 3} more matches");
                                }
                                
                                sb.AppendLine();
                            }
                        }
                        catch (Exception ex)
                        {
                            // This per-file catch stops one unreadable file from aborting the rest
                            // of the list.
                            sb.AppendLine($"Error reading {ShortenPath(filePath)}: {ex.Message}");
                        }
                    }

                    sb.AppendLine($"\n**Total matches: {totalMatches}**");
                    return sb.ToString();
                }
                catch (Exception ex)
                {
                    return $"Search error: {ex.Message}";
                }
            });
        }

        /// <summary>
        /// Gets an outline/structure of a file (classes, methods)
        /// </summary>
        public async Task<string> GetFileOutline(string filePath)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // Returns a plain message rather than throwing, matching the other methods.
                    if (!System.IO.File.Exists(filePath))
                        return $"File not found: {filePath}";

                    var lines = System.IO.File.ReadAllLines(filePath);
                    var shortPath = ShortenPath(filePath);

                    var sb = new StringBuilder();
                    sb.AppendLine($"**File Outline:** `{shortPath}`");
                    sb.AppendLine($"*{lines.Length} lines total*\n");

                    var outline = ExtractOutline(lines);

                    if (outline.Any())
                    {
                        foreach (var item in outline)
                        {
                            sb.AppendLine(item);
                        }
                    }
                    else
                    {
                        sb.AppendLine("(No classes or functions found)");
                    }

                    return sb.ToString();
                }
                catch (Exception ex)
                {
                    return $"❌ Error: {ex.Message}";
                }
            });
        }

        /// <summary>
        /// Extracts searchable terms from user message
        /// </summary>
        private string ExtractSearchTerms(string userMessage)
        {
            // Look for quoted strings first
            var quotedMatches = Regex.Matches(userMessage, @"""([^""]+)""|'([^']+)'");
            // The first quoted span in the text wins; Groups[1] succeeds for double quotes and
            // Groups[2] for single quotes. For example, "find 'Foo' or \"Bar\"" gives Foo.
            if (quotedMatches.Count > 0)
            {
                return quotedMatches[0].Groups[1].Success ? quotedMatches[0].Groups[1].Value : quotedMatches[0].Groups[2].Value;
            }

            // Look for an explicit "search for ..." phrase
            var searchPhraseMatch = Regex.Match(userMessage, @"search\s+(?:for)?\s*[:=]?\s*([^.!?\n]+)", RegexOptions.IgnoreCase);
            if (searchPhraseMatch.Success)
            {
                return searchPhraseMatch.Groups[1].Value.Trim();
            }

            // Look for PascalCase identifiers of two or more parts
            var pascalMatches = Regex.Matches(userMessage, @"\b[A-Z][a-z]+[A-Z][a-zA-Z]*(?::[A-Z][a-zA-Z]+)?\b");
            if (pascalMatches.Count > 0)
            {
                return pascalMatches[0].Value;
            }

            // As fallback, return first few words
            var words = userMessage.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Falls back to the first four space-separated words; tabs and newlines do not split
            // words. It returns null when the message is empty or only spaces.
            return words.Length > 0 ? string.Join(" ", words.Take(4)) : null!;
        }

        /// <summary>
        /// One context window, with 1-based inclusive line numbers and the lines it covers.
        /// </summary>
        private class MatchResult
        {
            public int StartLine { get; set; }
            public int EndLine { get; set; }
            public List<string> CodeLines { get; set; }
        }

        /// <summary>
        /// Compares lower-cased text, so matching is a case-insensitive substring test; an empty
        /// query matches every line.
        /// </summary>
        private List<MatchResult> FindMatches(string[] lines, string query, int context)
        {
            var matches = new List<MatchResult>();
            var lowerQuery = query.ToLower();

            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].ToLower().Contains(lowerQuery))
                {
                    // The window is clipped to the file's bounds.
                    var start = Math.Max(0, i - context);
                    var end = Math.Min(lines.Length - 1, i + context);
                    
                    // The range end is exclusive, hence end + 1.
                    var codeLines = lines[start..(end + 1)].ToList();
                    
                    matches.Add(new MatchResult
                    {
                        StartLine = start + 1,
                        EndLine = end + 1,
                        CodeLines = codeLines
                    });
                    
                    // Skip ahead to avoid duplicate matches
                    i = end;
                }
            }

            return matches;
        }

        private List<string> ExtractOutline(string[] lines)
        {
            var outline = new List<string>();
            
            // Matches an optional access modifier, an optional kind keyword, then an identifier
            // followed by ':', '{', '(' or '['. For example, "public class Foo : Bar" gives class
            // Foo, while "if (x)" gives Member if.
            var classRegex = new Regex(@"^\s*(public|private|protected|internal)?\s*((?:class|interface|struct|enum|async)\s+)?(\w+)\s*[:{(\[]", RegexOptions.Multiline);

            for (int i = 0; i < lines.Length; i++)
            {
                var match = classRegex.Match(lines[i]);
                if (match.Success)
                {
                    // Trim removes the whitespace captured after the keyword.
                    var type = match.Groups[2].Value.Trim();
                    var name = match.Groups[3].Value;
                    
                    var lineNum = i + 1;
                    // Lines with no kind keyword are labelled Member.
                    if (string.IsNullOrEmpty(type))
                        type = "Member";
                    
                    outline.Add($"  *Line {lineNum}:* `{type} {name}`");
                }
            }

            return outline;
        }

        private string FormatSearchResults(string query, HawkeyeSearchResponse results, int maxResults, List<string>? groupMasks = null)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"*Search Results* for \"{query}\"");
            sb.AppendLine($"Found **{results.FoundHits.Count}** matches across **{results.Files}** files");
            sb.AppendLine(FormatGroupFilter(groupMasks));
            sb.AppendLine();

            // Group by file
            var grouped = results.FoundHits
                .GroupBy(h => h.File)
                .OrderByDescending(g => g.Count())
                .Take(10);

            foreach (var fileGroup in grouped)
            {
                var shortPath = ShortenPath(fileGroup.Key);
                sb.AppendLine($"**{shortPath}**");
                
                // Integer division sets the hits shown per file: the default 20 gives 2, and any
                // maxResults below 10 gives 0, so every hit is counted in the "more" line instead.
                foreach (var hit in fileGroup.Take(maxResults / 10))
                {
                    // Results longer than 80 characters are cut to 77 plus "...", so the result is
                    // exactly 80 characters.
                    var displayResult = hit.Result.Length > 80 ? hit.Result.Substring(0, 77) + "..." : hit.Result;
                    sb.AppendLine($"  • Line {hit.Line}: `{displayResult}`");
                }

                if (fileGroup.Count() > maxResults / 10)
                {
                    sb.AppendLine($"  ... and {fileGroup.Count() - maxResults / 10} more");
                }
                sb.AppendLine();
            }

            return sb.ToString();
        }

        private string FormatGroupFilter(List<string>? groupMasks)
        {
            // Both null and empty mean the search was not filtered by group.
            if (groupMasks == null || !groupMasks.Any())
                return "(searching all groups)";
            
            return $"(in groups: {string.Join(", ", groupMasks)})";
        }

        private string ShortenPath(string path)
        {
            // Paths of 60 characters or fewer are returned unchanged.
            if (path.Length <= 60) return path;
            
            var parts = path.Split(System.IO.Path.DirectorySeparatorChar);
            // Keeps the last three segments, so "C:\a\b\src\Tools\File.cs" on Windows gives
            // "...\src\Tools\File.cs". A path using the other separator stays a single part and is
            // returned whole behind the "..." prefix.
            return "..." + System.IO.Path.DirectorySeparatorChar + string.Join(System.IO.Path.DirectorySeparatorChar, parts.Skip(Math.Max(0, parts.Length - 3)));
        }
    }
}
