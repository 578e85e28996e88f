/*
 * Turns per-file lists of hit line numbers into text snippets with surrounding context. For each
 * file, ExpandContext reads all its lines, has MergeHits group nearby hits into chunks, widens
 * each chunk by the before and after counts, and copies that 1-based range out of the file. One
 * running line total spans all files, so chunks are skipped once the budget would be exceeded. The
 * result is an anonymous object holding per-file bundles, a truncated flag and the skipped ranges.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;

namespace HawkeyeAIBridge.Tools
{
    public class ContextExpansionToolHandler
    {
        /// <summary>
        /// Line numbers are 1-based, and a maxTotalLines of zero or less turns the budget off.
        /// </summary>
        public object ExpandContext(List<FileHitRequest> hits, int contextBefore = 2, int contextAfter = 5, int mergeGap = 8, int maxTotalLines = 1000)
        {
            var bundles = new List<object>();
            var skipped = new List<object>();
            int totalReturnedLines = 0;
            bool truncated = false;

            // Negative widths and gaps are clamped to zero, so a range always covers every hit in
            // its chunk.
            if (contextBefore < 0)
                contextBefore = 0;
            if (contextAfter < 0)
                contextAfter = 0;
            if (mergeGap < 0)
                mergeGap = 0;

            foreach (var fileHit in hits ?? new List<FileHitRequest>())
            {
                var file = fileHit.File;
                // Entries with no file name or no hit lines are dropped without producing a bundle
                // or an error.
                if (string.IsNullOrWhiteSpace(file) || fileHit.Lines == null || !fileHit.Lines.Any())
                    continue;

                string[] allLines;
                try
                {
                    allLines = System.IO.File.ReadAllLines(file);
                }
                catch (Exception ex)
                {
                    // A read failure still adds a bundle for that file, with the exception message
                    // and an empty chunk list, so the failure is reported per file.
                    bundles.Add(new
                    {
                        file,
                        error = $"Could not read file: {ex.Message}",
                        chunks = new object[0]
                    });
                    continue;
                }

                var merged = MergeHits(fileHit.Lines, mergeGap);
                var chunkObjects = new List<object>();

                foreach (var chunk in merged)
                {
                    int originalMin = chunk.Min();
                    int originalMax = chunk.Max();

                    // Example: hits 3 to 12, with 2 lines before and 5 after in a 100-line file,
                    // give start 1 (clamped) and end 17.
                    int start = Math.Max(1, originalMin - contextBefore);
                    int end = Math.Min(allLines.Length, originalMax + contextAfter);

                    if (end < start)
                        end = start;

                    int requestedLineCount = end - start + 1;

                    // A chunk over the budget is skipped rather than ending the loop, so a later,
                    // smaller chunk can still fit.
                    if (maxTotalLines > 0 && totalReturnedLines + requestedLineCount > maxTotalLines)
                    {
                        truncated = true;
                        skipped.Add(new
                        {
                            file,
                            originalHitLines = chunk,
                            requestedRange = new[] { start, end }
                        });
                        continue;
                    }

                    var sb = new StringBuilder();
                    for (int i = start; i <= end && i <= allLines.Length; i++)
                    {
                        // Newlines go only between lines, so the snippet has no trailing newline.
                        if (i > start)
                            sb.Append('\n');

                        sb.Append(allLines[i - 1]); // 1-based to 0-based
                    }

                    // The budget counts the whole clamped range, including the context lines, not
                    // just the hits.
                    totalReturnedLines += requestedLineCount;

                    chunkObjects.Add(new
                    {
                        originalHitLines = chunk,
                        range = new[] { start, end },
                        snippet = sb.ToString()
                    });
                }

                bundles.Add(new
                {
                    file,
                    chunks = chunkObjects
                });
            }

            return new
            {
                bundles,
                truncated,
                skipped
            };
        }

        public static List<List<int>> MergeHits(List<int> lines, int gap)
        {
            // Duplicates are removed and the lines sorted, so each hit lands in exactly one chunk
            // and the chunks come out in ascending order.
            var sorted = lines.Distinct().OrderBy(x => x).ToList();
            var result = new List<List<int>>();
            List<int>? current = null;

            foreach (var line in sorted)
            {
                if (current == null)
                {
                    current = new List<int> { line };
                    continue;
                }

                // The gap is measured from the chunk's last line, so hits can chain: [3, 10, 12,
                // 30] with a gap of 8 gives [3, 10, 12] and [30].
                if (line - current[current.Count - 1] <= gap)
                {
                    current.Add(line);
                }
                else
                {
                    result.Add(current);
                    current = new List<int> { line };
                }
            }

            // The chunk still open is added after the loop, and empty input returns an empty list.
            if (current != null)
                result.Add(current);

            return result;
        }
    }
}
