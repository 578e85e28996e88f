/*
 * End-to-end tests that start a fresh bridge process per test and check the exact text its tools
 * return. Tools backed by Hawkeye run against a FakeHawkeye with fixed groups and hits, and the
 * tests check both the output and the query the bridge sent. File tools run on temporary files and
 * need no server, so they get an unused loopback URL. The expected strings pin the handlers'
 * formatting, so any change in wording there breaks these tests.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace HawkeyeAIBridge.Tests
{
    public class ToolTests
    {
        /// <summary>
        /// The masks are listed out of numeric order on purpose. A numeric sort gives One, Two,
        /// Ten, while a string sort would put "10" before "2".
        /// </summary>
        private const string GroupsJson = """{"Files":12,"Groups":[{"Mask":"10","Name":"Ten"},{"Mask":"2","Name":"Two"},{"Mask":"1","Name":"One"}]}""";
        /// <summary>
        /// File A has three hits and B has one, so the tests can check the cap on hits per file and
        /// the singular and plural match counts.
        /// </summary>
        private const string SearchJson = """
            {"Files":2,"Total":4,"FoundHits":[
              {"File":"/src/A.cs","Line":3,"Result":"needle one"},
              {"File":"/src/A.cs","Line":7,"Result":"needle two"},
              {"File":"/src/A.cs","Line":9,"Result":"needle three"},
              {"File":"/src/B.cs","Line":4,"Result":"needle in b"}]}
            """;

        private static string WriteTempFile(params string[] lines)
        {
            // GetTempFileName creates an empty file, which WriteAllLines then fills. These files
            // are never deleted.
            var path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public async Task StartServesEveryTool()
        {
            // No Hawkeye server is needed, because listing tools makes no HTTP calls.
            await using var bridge = await Bridge.Start(Bridge.FreeLoopbackUrl());
            var tools = await bridge.ListToolsAsync();
            // The names are sorted, so registration order does not matter, but any new tool must
            // be added to this list.
            Assert.Equal(
                new[] { "auto_search", "expand_context", "get_file_outline", "hawkeye_search", "list_groups", "search_in_files", "show_group_selector" },
                tools.Select(t => t.Name).OrderBy(n => n));
        }

        [Fact]
        public async Task ListGroupsShowsGroupsSortedByMaskNumber()
        {
            using var hawkeye = new FakeHawkeye(GroupsJson);
            await using var bridge = await Bridge.Start(hawkeye.Url);
            var text = await bridge.Call("list_groups");
            // "(3 total)" counts the groups, and the "12 files" comes from the Files field of the
            // groups JSON.
            Assert.Contains("(3 total)", text);
            Assert.Contains("*Indexing 12 files*", text);
            Assert.True(text.IndexOf("One") < text.IndexOf("Two") && text.IndexOf("Two") < text.IndexOf("Ten"), text);
        }

        [Fact]
        public async Task HawkeyeSearchAsksTheGroupsAndShowsMaxResultsOverTenHitsPerFile()
        {
            using var hawkeye = new FakeHawkeye(GroupsJson, SearchJson);
            await using var bridge = await Bridge.Start(hawkeye.Url);
            var text = await bridge.Call("hawkeye_search", new() { ["query"] = "needle", ["groupMasks"] = new[] { "1", "2" } });

            var search = Assert.Single(hawkeye.Searches);
            Assert.Equal("needle", search["query"]);
            // The fake records the decoded query values, so the escaped, comma-joined masks read
            // back as "1,2".
            Assert.Equal("1,2", search["groups"]);
            Assert.Contains("(in groups: 1, 2)", text);
            Assert.Contains("• Line 3: `needle one`", text);
            Assert.Contains("• Line 7: `needle two`", text);
            Assert.DoesNotContain("Line 9", text);
            Assert.Contains("... and 1 more", text);
            Assert.Contains("• Line 4: `needle in b`", text);
        }

        [Fact]
        public async Task HawkeyeDownGivesTheHandlersErrorTexts()
        {
            // Nothing listens on the free port, so every HTTP call fails and the handlers return
            // their error text instead of the call throwing.
            await using var bridge = await Bridge.Start(Bridge.FreeLoopbackUrl());
            Assert.StartsWith("❌ Error fetching groups:", await bridge.Call("list_groups"));
            Assert.StartsWith("Search error:", await bridge.Call("hawkeye_search", new() { ["query"] = "needle" }));
        }

        [Fact]
        public async Task ShowGroupSelectorMarksTheChosenMasks()
        {
            using var hawkeye = new FakeHawkeye(GroupsJson);
            await using var bridge = await Bridge.Start(hawkeye.Url);
            // The mask "2" is left unselected, so the check also proves that "1" and "10" are
            // matched exactly and not by prefix.
            var text = await bridge.Call("show_group_selector", new() { ["masks"] = new[] { "1", "10" } });
            Assert.Contains("[x] `10` Ten", text);
            Assert.Contains("[ ] `2` Two", text);
            Assert.Contains("[x] `1` One", text);
            Assert.Contains("Selected masks: 1, 10", text);
        }

        [Fact]
        public async Task AutoSearchSearchesTheSelectedGroups()
        {
            using var hawkeye = new FakeHawkeye(GroupsJson, SearchJson);
            await using var bridge = await Bridge.Start(hawkeye.Url);
            var message = new Dictionary<string, object?> { ["userMessage"] = "where is \"needle\" used?" };
            // Before any selection, auto_search returns this text without calling Hawkeye, which
            // Assert.Single below confirms.
            Assert.Equal("[Auto-Search] No groups selected. Enable groups in the selector.", await bridge.Call("auto_search", message));

            await bridge.Call("show_group_selector", new() { ["masks"] = new[] { "2", "10" } });
            var text = await bridge.Call("auto_search", message);

            var search = Assert.Single(hawkeye.Searches);
            // The quoted word in the message becomes the query.
            Assert.Equal("needle", search["query"]);
            Assert.Equal("2,10", search["groups"]);
            // File A's three hits and B's single hit give the plural and singular labels.
            Assert.Contains("- `/src/A.cs` (3 matches)", text);
            Assert.Contains("- `/src/B.cs` (1 match)", text);

            // With no quotes, the expected query is the identifier-like word ConfigLoader, not
            // "Where" or "used".
            await bridge.Call("auto_search", new() { ["userMessage"] = "Where is ConfigLoader used?" });
            Assert.Equal("ConfigLoader", hawkeye.Searches[1]["query"]);
        }

        [Fact]
        public async Task SearchInFilesShowsEachMatchWithItsContext()
        {
            var file = WriteTempFile("alpha", "beta needle", "gamma", "delta", "epsilon", "zeta", "NEEDLE eta");
            await using var bridge = await Bridge.Start(Bridge.FreeLoopbackUrl());
            // The second path does not exist. It should produce a warning while the real file's
            // matches are still reported.
            var text = await bridge.Call("search_in_files", new() { ["query"] = "needle", ["filePaths"] = new[] { file, file + ".missing" }, ["contextLines"] = 1 });
            Assert.Contains("- 2 matches", text);
            Assert.Contains("*Lines 1-3:*", text);
            Assert.Contains("*Lines 6-7:*", text);
            Assert.Contains("⚠️ File not found:", text);
            Assert.Contains("**Total matches: 2**", text);
        }

        [Fact]
        public async Task GetFileOutlineListsTypesAndMembers()
        {
            var file = WriteTempFile("public class Widget : Base", "{", "    Start();", "}");
            await using var bridge = await Bridge.Start(Bridge.FreeLoopbackUrl());
            var text = await bridge.Call("get_file_outline", new() { ["filePath"] = file });
            Assert.Contains("*4 lines total*", text);
            Assert.Contains("*Line 1:* `class Widget`", text);
            Assert.Contains("*Line 3:* `Member Start`", text);
        }

        private static async Task<JsonElement> ExpandContext(Dictionary<string, object?> arguments)
        {
            // Each call starts its own server process, so no state carries over between
            // expand_context tests.
            await using var bridge = await Bridge.Start(Bridge.FreeLoopbackUrl());
            return JsonDocument.Parse(await bridge.Call("expand_context", arguments)).RootElement;
        }

        private static readonly string ThirtyLineFile = WriteTempFile(Enumerable.Range(1, 30).Select(n => $"line {n}").ToArray());

        [Fact]
        public async Task ExpandContextMergesNearHitsIntoBlocks()
        {
            // The hits are given unsorted. With the defaults (2 before, 5 after, merge gap 8),
            // hits 5 and 13 are 8 apart, so they form one block from 5-2=3 to 13+5=18. Hit 25 is
            // 12 past 13, so it starts its own block from 23 to 30.
            var result = await ExpandContext(new() { ["hits"] = new[] { new { File = ThirtyLineFile, Lines = new[] { 13, 5, 25 } } } });
            var snippets = result.GetProperty("results")[0].GetProperty("snippets");
            Assert.Equal(2, snippets.GetArrayLength());
            Assert.Equal("[3,18]", snippets[0].GetProperty("range").GetRawText());
            // The snippet text joins lines with \n and has no trailing newline.
            Assert.StartsWith("line 3\nline 4\n", snippets[0].GetProperty("text").GetString());
            Assert.EndsWith("\nline 18", snippets[0].GetProperty("text").GetString());
            Assert.Equal("[23,30]", snippets[1].GetProperty("range").GetRawText());
            Assert.False(result.GetProperty("truncated").GetBoolean());
        }

        [Fact]
        public async Task ExpandContextReportsGapsPastTheEndAndTheLineBudget()
        {
            var result = await ExpandContext(new()
            {
                ["hits"] = new[] { new { File = ThirtyLineFile, Lines = new[] { 5, 14, 40 } } },
                ["maxTotalLines"] = 10
            });
            var snippets = result.GetProperty("results")[0].GetProperty("snippets");
            Assert.Equal("[3,10]", snippets[0].GetProperty("range").GetRawText());
            Assert.Contains("past the end of the file (30 lines)", snippets[1].GetProperty("error").GetString());
            Assert.True(result.GetProperty("truncated").GetBoolean());
            var dropped = Assert.Single(result.GetProperty("truncated_clusters").EnumerateArray());
            Assert.Equal("[14]", dropped.GetProperty("hits").GetRawText());
            Assert.Equal("[12,19]", dropped.GetProperty("range").GetRawText());
        }
    }
}
