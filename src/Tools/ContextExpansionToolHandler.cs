/*
 * Turns per-file lists of hit line numbers into text snippets: MergeHits sorts and groups each
 * file's numbers into blocks, and ExpandContext reads the file, widens every block by the context
 * counts, clamps it to the file, and charges its line count against one budget shared by all
 * files. A block that would overrun the budget goes to truncated_clusters instead of getting text.
 * A read failure becomes a per-file error, and a hit past the end becomes a per-block error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HawkeyeAIBridge.Services;

namespace HawkeyeAIBridge.Tools;

/// <summary>
/// Expands raw search-hit line numbers into surrounding source context, merging hits that fall
/// close together into contiguous blocks. Purely index-free — it only reads the on-disk files the
/// caller already has hits for — so it works for any workspace size.
/// </summary>
public class ContextExpansionToolHandler
{
    /// <summary>
    /// For each file, takes its hit line numbers, merges them into blocks (every two consecutive
    /// hit lines within <paramref name="mergeGap"/> lines of each other become one block), then for
    /// each block returns the lines from <paramref name="contextBefore"/> above the first hit to
    /// <paramref name="contextAfter"/> below the last hit. Anything dropped because of
    /// <paramref name="maxTotalLines"/> or out-of-range hits is reported explicitly rather than
    /// silently skipped.
    /// </summary>
    public object ExpandContext(List<FileHitRequest> hits, int contextBefore = 2, int contextAfter = 5, int mergeGap = 8, int maxTotalLines = 1000)
    {
        var results = new List<object>();
        var droppedHits = new List<object>();
        var totalLines = 0;
        var budgetExhausted = false;

        // Negative counts are clamped to zero, so a widened range never starts below its first hit
        // or ends before its last hit.
        if (contextBefore < 0) contextBefore = 0;
        if (contextAfter < 0) contextAfter = 0;
        if (mergeGap < 0) mergeGap = 0;

        foreach (var hit in hits ?? new List<FileHitRequest>())
        {
            var file = hit.File;
            if (string.IsNullOrWhiteSpace(file) || hit.Lines == null || !hit.Lines.Any()) continue;

            string[] fileLines;
            try
            {
                fileLines = File.ReadAllLines(file);
            }
            catch (Exception ex)
            {
                results.Add(new { file, error = "Could not read file: " + ex.Message, snippets = new object[0] });
                continue;
            }

            var blocks = MergeHits(hit.Lines, mergeGap);
            var expandedBlocks = new List<object>();

            foreach (var block in blocks)
            {
                var blockMinHit = block.Min();
                // Only the smallest hit is checked here; a block whose later hits run past the end
                // is still shown, because end is clamped to the file length below.
                if (fileLines.Length == 0 || blockMinHit > fileLines.Length)
                {
                    expandedBlocks.Add(new
                    {
                        hits = block,
                        error = $"Hit line {blockMinHit} is past the end of the file ({fileLines.Length} lines); file may have changed since indexing or line numbering differs. Use hawkeye_search for the match text."
                    });
                    continue;
                }

                // Example: block {10, 14} with contextBefore 2 and contextAfter 5 in a 12-line
                // file gives start 8 and end min(12, 19) = 12, which is 5 lines.
                var start = Math.Max(1, block.Min() - contextBefore);
                var end = Math.Min(fileLines.Length, block.Max() + contextAfter);
                // Covers zero or negative hit numbers: block {-3} with contextAfter 2 gives end
                // -1, which is raised to 1 so a single line is returned.
                if (end < start) end = start;
                var thisBlockLines = end - start + 1;

                // A maxTotalLines of zero or less disables the budget. A skipped block does not
                // stop the loop, so a smaller block after it can still fit.
                if (maxTotalLines > 0 && totalLines + thisBlockLines > maxTotalLines)
                {
                    budgetExhausted = true;
                    droppedHits.Add(new { file, hits = block, range = new[] { start, end } });
                    continue;
                }

                var sb = new StringBuilder();
                for (var lineNumber = start; lineNumber <= end; lineNumber++)
                {
                    // The file's original line endings are dropped, and lines are joined with '\n'
                    // with no trailing newline.
                    if (lineNumber > start) sb.Append('\n');
                    // Hit numbers are 1-based and the array is 0-based.
                    sb.Append(fileLines[lineNumber - 1]);
                }

                totalLines += thisBlockLines;
                expandedBlocks.Add(new { hits = block, range = new[] { start, end }, text = sb.ToString() });
            }

            results.Add(new { file, snippets = expandedBlocks });
        }

        return new { results, truncated = budgetExhausted, truncated_clusters = droppedHits };
    }

    /// <summary>
    /// Sorts <paramref name="lines"/>, dedupes, and groups them into runs: two consecutive lines
    /// belong to the same block whenever the gap between them is at most <paramref name="gap"/>.
    /// </summary>
    public static List<List<int>> MergeHits(List<int> lines, int gap)
    {
        var orderedLines = lines.Distinct().OrderBy(x => x).ToList();
        var blocks = new List<List<int>>();
        List<int>? current = null;

        foreach (var line in orderedLines)
        {
            if (current == null)
            {
                current = new List<int> { line };
                continue;
            }

            // The gap is measured from the block's last line, so hits can chain: with gap 8, hits
            // 1, 9 and 17 form one block even though 1 and 17 are 16 apart.
            if (line - current[^1] <= gap)
            {
                current.Add(line);
            }
            else
            {
                blocks.Add(current);
                current = new List<int> { line };
            }
        }

        // Adds the block still open after the loop; empty input never opens a block and yields an
        // empty list.
        if (current != null) blocks.Add(current);
        return blocks;
    }
}
