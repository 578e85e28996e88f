/*
 * Answers search requests in two ways: index searches through HawkeyeClient, and direct reads of
 * files on the local disk for context blocks and outlines. SearchHawkeye and AutoSearch both query
 * the index. AutoSearch first derives a query from free text with ExtractSearchTerms, and when
 * deepAnalyze is set it passes the first matching file paths into SearchInFiles. SearchInFiles and
 * GetFileOutline run their synchronous file reads through Task.Run. Every public method returns
 * Markdown-style text and reports errors inside that text instead of throwing, with ShortenPath
 * and FormatGroupFilter shaping paths and group lists for display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace HawkeyeAIBridge.Tools
{
    // Search tool handler for Hawkeye
    public class SearchToolHandler
    {
        private readonly HawkeyeClient _hawkeyeClient;
        /// <summary>
        /// Overwritten on every SearchHawkeye call before the empty check, so it can hold null or a
        /// reply with no hits; AutoSearch does not touch it.
        /// </summary>
        private Models.HawkeyeSearchResponse _lastSearchResults;

        public SearchToolHandler(HawkeyeClient hawkeyeClient)
        {
            _hawkeyeClient = hawkeyeClient;
        }

        // Perform a search and return simple text results
        public async Task<string> SearchHawkeye(string query, List<string>? groupMasks = null, int maxResults = 20)
        {
            try
            {
                // Whitespace-only queries are refused here before any call to the client.
                if (string.IsNullOrWhiteSpace(query))
                {
                    return "Search query is empty. Please provide a search term.";
                }

                // The client always gets 50 here, whatever maxResults is; maxResults only limits
                // how many hits per file FormatSearchResults prints.
                var results = await _hawkeyeClient.Search(query, groupMasks, 50);

                // Store for reference
                _lastSearchResults = results;

                if (results?.FoundHits == null || !results.FoundHits.Any())
                {
                    // When groupMasks is null or empty, the suffix says all groups were searched.
                    return "No results found for '" + query + "'" + FormatGroupFilter(groupMasks);
                }

                // Format as readable text
                return FormatSearchResults(query, results, maxResults, groupMasks);
            }
            catch (Exception ex)
            {
                return "Search error: " + ex.Message;
            }
        }

        // Auto-trigger search for context based on user message
        public async Task<string> AutoSearch(string userMessage, List<string> selectedGroupMasks, bool deepAnalyze = false)
        {
            try
            {
                // ExtractSearchTerms can return null, and IsNullOrEmpty covers both null and
                // empty.
                var searchTerms = ExtractSearchTerms(userMessage);

                if (string.IsNullOrEmpty(searchTerms))
                {
                    return "[Auto-Search] No searchable terms detected in your message.";
                }

                // Unlike SearchHawkeye, an empty group selection is rejected here rather than
                // treated as all groups.
                if (selectedGroupMasks == null || !selectedGroupMasks.Any())
                {
                    return "[Auto-Search] No groups selected. Enable groups in the selector.";
                }

                var results = await _hawkeyeClient.Search(searchTerms, selectedGroupMasks, 50);

                if (results?.FoundHits == null || !results.FoundHits.Any())
                {
                    return $"[Auto-Search] No matches for '{searchTerms}' in selected groups.";
                }

                var output = new StringBuilder();
                output.AppendLine($"**Hawkeye Auto-Search** for \"{searchTerms}\"");
                output.AppendLine($"Found **{results.FoundHits.Count}** hits in **{results.Files}** files\n");

                // Show summary first
                var files = results.FoundHits.Select(h => h.File).Distinct().ToList();
                output.AppendLine("**Matching files:**");

                // Distinct keeps the first-seen order of files in the reply, so the 15 listed here
                // and the 5 deep-analyzed below are the earliest files in hit order, not those
                // with most hits.
                foreach (var file in files.Take(15)) // Limit files shown
                {
                    // Recounts hits for each listed file by scanning the whole hit list once per
                    // file.
                    var fileMatches = results.FoundHits.Count(h => h.File == file);
                    var shortName = ShortenPath(file);
                    output.AppendLine($"- `{shortName}` ({fileMatches} match{(fileMatches > 1 ? "es" : "")})");
                }

                // If deep analyze, also search within files
                if (deepAnalyze && files.Any())
                {
                    output.AppendLine("\n**Deep Analysis:**");
                    // SearchInFiles reads these paths from the local file system, so only files
                    // present at the same paths here get context blocks; the rest are listed as
                    // not found. Its whole report is nested into this one.
                    var deepResults = await SearchInFiles(searchTerms, files.Take(5).ToList());
                    output.AppendLine(deepResults);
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

        // Search within specific files
        public async Task<string> SearchInFiles(string query, List<string> filePaths, int contextLines = 3)
        {
            // Task.Run moves the blocking ReadAllLines calls off the caller's thread; the inner
            // catch also turns a null filePaths list into an error string.
            return await Task.Run(() =>
            {
                try
                {
                    if (!filePaths.Any())
                    {
                        return "No files specified for search.";
                    }

                    var output = new StringBuilder();
                    output.AppendLine($"**Searching for \"{query}\" in {filePaths.Count} files**\n");

                    int totalMatches = 0;

                    foreach (var filePath in filePaths)
                    {
                        // A missing file is reported and skipped without adding to the total.
                        if (!File.Exists(filePath))
                        {
                            output.AppendLine($"⚠️ File not found: {ShortenPath(filePath)}");
                            continue;
                        }

                        try
                        {
                            var lines = File.ReadAllLines(filePath);
                            var fileMatches = FindMatches(lines, query, contextLines);

                            if (fileMatches.Any())
                            {
                                // totalMatches counts context blocks from FindMatches, not raw
                                // occurrences, since an occurrence inside a block's trailing
                                // context is merged into that block.
                                totalMatches += fileMatches.Count;
                                var shortName = ShortenPath(filePath);
                                output.AppendLine($"**{shortName}** - {fileMatches.Count} match{(fileMatches.Count > 1 ? "es" : "")}");

                                // Show first matches with context
                                foreach (var match in fileMatches.Take(3))
                                {
                                    output.AppendLine($"  *Lines {match.StartLine}-{match.EndLine}:*");
                                    output.AppendLine("  ```");
                                    foreach (var codeLine in match.CodeLines)
                                    {
                                        output.AppendLine($"  {codeLine}");
                                    }
                                    output.AppendLine("  ```");
                                }

                                if (fileMatches.Count > 3)
                                {
                                    output.AppendLine($"  ... and {fileMatches.Count - 3} more matches");
                                }
                                output.AppendLine();
                            }
                        }
                        catch (Exception ex)
                        {
                            output.AppendLine($"Error reading {ShortenPath(filePath)}: {ex.Message}");
                        }
                    }

                    output.AppendLine($"\n**Total matches: {totalMatches}**");
                    return output.ToString();
                }
                catch (Exception ex)
                {
                    return "Search error: " + ex.Message;
                }
            });
        }

        // Get file outline (functions/classes)
        public async Task<string> GetFileOutline(string filePath)
        {
            // Same pattern as SearchInFiles: the synchronous read runs on the thread pool and
            // errors come back as text.
            return await Task.Run(() =>
            {
                try
                {
                    if (!File.Exists(filePath))
                    {
                        return $"File not found: {filePath}";
                    }

                    var lines = File.ReadAllLines(filePath);
                    var shortName = ShortenPath(filePath);
                    var output = new StringBuilder();

                    output.AppendLine($"**File Outline:** `{shortName}`");
                    output.AppendLine($"*{lines.Length} lines total*\n");

                    var outline = ExtractOutline(lines);

                    if (outline.Any())
                    {
                        foreach (var item in outline)
                        {
                            output.AppendLine(item);
                        }
                    }
                    else
                    {
                        output.AppendLine("(No classes or functions found)");
                    }

                    return output.ToString();
                }
                catch (Exception ex)
                {
                    return $"❌ Error: {ex.Message}";
                }
            });
        }

        // Extract search terms from user message
        private string? ExtractSearchTerms(string userMessage)
        {
            // Look for quoted strings first
            var quotedMatches = Regex.Matches(userMessage, @"""([^""]+)""|'([^']+)'");
            // The first quoted span wins: group 1 holds a double-quoted span and group 2 a
            // single-quoted one, so for Where is "LoadConfig" used the result is LoadConfig.
            if (quotedMatches.Count > 0)
            {
                return quotedMatches[0].Groups[1].Success ? quotedMatches[0].Groups[1].Value : quotedMatches[0].Groups[2].Value;
            }

            // Look for the keyword "search"
            var match = Regex.Match(userMessage, @"search\s+(?:for)?\s*[:=]?\s*([^.!?\n]+)", RegexOptions.IgnoreCase);
            // Takes the text after "search", an optional "for" and an optional : or =, up to the
            // next . ! ? or newline, ignoring case; "please search for user login. thanks" gives
            // "user login".
            if (match.Success)
            {
                return match.Groups[1].Value.Trim();
            }

            // Look for PascalCase identifiers of two or more parts (function/class names)
            var identifiers = Regex.Matches(userMessage, @"\b[A-Z][a-z]+[A-Z][a-zA-Z]*(?::[A-Z][a-zA-Z]+)?\b");
            // The pattern needs a capital, lowercase letters, then another capital, so ParseHeader
            // matches but Parse does not; an optional suffix such as :Open is kept in the match.
            if (identifiers.Count > 0)
            {
                return identifiers[0].Value;
            }

            // Fallback: use first few words (likely subject of the question)
            var words = userMessage.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Splits on spaces only and keeps at most four words, so "how is data loaded here"
            // becomes "how is data loaded"; null comes back only for an empty or all-space
            // message.
            return words.Length > 0 ? string.Join(" ", words.Take(4)) : null;
        }

        // Find all matches in lines
        private List<MatchResult> FindMatches(string[] lines, string query, int context)
        {
            var matches = new List<MatchResult>();
            // Matching is a case-insensitive substring test made by lowercasing both sides; an
            // empty query matches every line.
            var queryLower = query.ToLower();

            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].ToLower().Contains(queryLower))
                {
                    // The block spans context lines on each side of the hit, clamped to the file's
                    // first and last line.
                    var startIdx = Math.Max(0, i - context);
                    var endIdx = Math.Min(lines.Length - 1, i + context);
                    // An array range copies that slice, and endIdx + 1 is needed because the range
                    // end is exclusive.
                    var codeLines = lines[startIdx..(endIdx + 1)].ToList();

                    matches.Add(new MatchResult
                    {
                        StartLine = startIdx + 1,
                        EndLine = endIdx + 1,
                        CodeLines = codeLines
                    });

                    // Skip past this match region
                    i = endIdx;
                }
            }

            return matches;
        }

        // Extract classes, functions, etc.
        private List<string> ExtractOutline(string[] lines)
        {
            var outline = new List<string>();
            // A line matches with an optional access modifier, an optional
            // class/interface/struct/enum/async keyword, then a word followed, after optional
            // spaces, by :, {, ( or [. "public class Foo : Bar" gives "class Foo", and "foo(bar);"
            // gives "Member foo" because the keyword group is empty.
            var pattern = new Regex(@"^\s*(public|private|protected|internal)?\s*((?:class|interface|struct|enum|async)\s+)?(\w+)\s*[:{(\[]", RegexOptions.Multiline);

            for (int i = 0; i < lines.Length; i++)
            {
                var match = pattern.Match(lines[i]);
                if (match.Success)
                {
                    // Group 2 includes the whitespace after the keyword, hence the Trim.
                    var kind = match.Groups[2].Value.Trim();
                    var name = match.Groups[3].Value;
                    var lineNum = i + 1;

                    if (string.IsNullOrEmpty(kind))
                        kind = "Member";

                    outline.Add($"  *Line {lineNum}:* `{kind} {name}`");
                }
            }

            return outline;
        }

        // Format search results nicely
        private string FormatSearchResults(string query, Models.HawkeyeSearchResponse results, int maxResults, List<string>? groupMasks = null)
        {
            var output = new StringBuilder();

            output.AppendLine($"*Search Results* for \"{query}\"");
            // The count is all hits in the reply, though only part of them are printed below.
            output.AppendLine($"Found **{results.FoundHits.Count}** matches across **{results.Files}** files");
            output.AppendLine(FormatGroupFilter(groupMasks));
            output.AppendLine();

            // Group by file
            var grouped = results.FoundHits
                .GroupBy(h => h.File)
                .OrderByDescending(g => g.Count())
                .Take(10);

            // Only the ten files with the most hits are shown, each with maxResults / 10 hits by
            // integer division: maxResults 20 prints 2 per file, and any value below 10 prints
            // none, leaving only the "more" line.
            foreach (var fileGroup in grouped)
            {
                var shortName = ShortenPath(fileGroup.Key);
                output.AppendLine($"**{shortName}**");

                foreach (var hit in fileGroup.Take(maxResults / 10))
                {
                    // Text longer than 80 characters is cut to 77 plus "...", so a preview is at
                    // most 80 characters.
                    var preview = hit.Result.Length > 80
                        ? hit.Result.Substring(0, 77) + "..."
                        : hit.Result;
                    output.AppendLine($"  • Line {hit.Line}: `{preview}`");
                }

                if (fileGroup.Count() > maxResults / 10)
                {
                    output.AppendLine($"  ... and {fileGroup.Count() - maxResults / 10} more");
                }
                output.AppendLine();
            }

            return output.ToString();
        }

        // Format group filter info
        private string FormatGroupFilter(List<string>? groupMasks)
        {
            // Null and empty lists give the same all-groups text.
            if (groupMasks == null || !groupMasks.Any())
            {
                return "(searching all groups)";
            }
            return $"(in groups: {string.Join(", ", groupMasks)})";
        }

        // Shorten file paths for display
        private string ShortenPath(string path)
        {
            // Paths of 60 characters or fewer are returned as they are.
            if (path.Length <= 60)
                return path;

            // Splits on the current platform's separator and keeps the last three segments, so on
            // Windows a long path ending in src, Tools and Search.cs becomes
            // ...\src\Tools\Search.cs. A path that uses the other separator does not split and
            // comes back whole after the ... prefix.
            var parts = path.Split(Path.DirectorySeparatorChar);
            return $"...{Path.DirectorySeparatorChar}{string.Join(Path.DirectorySeparatorChar, parts.Skip(Math.Max(0, parts.Length - 3)))}";
        }

        // Match result helper class
        private class MatchResult
        {
            /// <summary>
            /// Lines are 1-based and inclusive, and CodeLines holds exactly the lines from
            /// StartLine to EndLine.
            /// </summary>
            public int StartLine { get; set; }
            public int EndLine { get; set; }
            public List<string> CodeLines { get; set; }
        }
    }
}
