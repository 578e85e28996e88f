/*
 * Hosts an MCP server over stdio whose tools pass their work to three handler singletons, two of
 * which share one Hawkeye HTTP client. The tool methods are found by scanning the assembly, and
 * every argument other than the handler comes from the tool call. The chosen group masks are kept
 * in one static list. show_group_selector replaces that list and auto_search reads it, so a
 * selection lasts until the process exits and applies to every caller.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using HawkeyeAIBridge;
using HawkeyeAIBridge.Services;
using HawkeyeAIBridge.Tools;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

var builder = Host.CreateApplicationBuilder(args);
// stdout carries the MCP protocol, so every log line goes to stderr.
builder.Logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);

// The group and search handlers share this instance, and with it one HttpClient and base address.
// The context handler is built without it, so expand_context never calls Hawkeye.
var hawkeyeClient = new HawkeyeClient();
// The handlers are registered as ready-made instances, so the container never constructs them and
// each lives for the whole run.
builder.Services
    .AddSingleton(new GroupToolHandler(hawkeyeClient))
    .AddSingleton(new SearchToolHandler(hawkeyeClient))
    .AddSingleton(new ContextExpansionToolHandler())
    .AddMcpServer()
    .WithStdioServerTransport()
    .WithToolsFromAssembly();

await builder.Build().RunAsync();

namespace HawkeyeAIBridge
{
    // The MCP tools; each hands on to its handler, which the server resolves from its services.
    [McpServerToolType]
    public static class HawkeyeTools
    {
        // Chosen with show_group_selector and searched by auto_search, for the server's life.
        private static List<string> _selectedGroupMasks = new();

        [McpServerTool(Name = "list_groups"), Description("Lists the Hawkeye groups with their masks and the number of files indexed.")]
        public static Task<string> ListGroups(GroupToolHandler groupHandler)
            => groupHandler.GetGroupsFormatted();

        [McpServerTool(Name = "show_group_selector"), Description("Shows every Hawkeye group and which are selected for auto_search; given masks, selects those groups.")]
        public static async Task<string> ShowGroupSelector(GroupToolHandler groupHandler, List<string>? masks = null)
        {
            // A non-null list replaces the selection outright: sending ["1"] after ["2","10"]
            // leaves only "1", and an empty list clears it. Omitting masks just shows the current
            // state.
            if (masks != null) _selectedGroupMasks = masks;

            var groups = await groupHandler.GetGroups();
            if (!groups.Any())
            {
                return "❌ No groups found. Make sure Hawkeye is configured.";
            }

            var output = new StringBuilder();
            foreach (var group in groups)
            {
                // Contains is an exact string match, so selecting "1" ticks `1` One but not `10`
                // Ten.
                output.AppendLine($"[{(_selectedGroupMasks.Contains(group.Mask) ? "x" : " ")}] `{group.Mask}` {group.Name}");
            }
            // This keeps the caller's order, not the group order: masks ["1","10"] give "Selected
            // masks: 1, 10".
            output.AppendLine($"Selected masks: {string.Join(", ", _selectedGroupMasks)}");
            return output.ToString();
        }

        [McpServerTool(Name = "hawkeye_search"), Description("Searches the Hawkeye index, in the given group masks or in all groups.")]
        public static Task<string> HawkeyeSearch(SearchToolHandler searchHandler, string query, List<string>? groupMasks = null, int maxResults = 20)
            => searchHandler.SearchHawkeye(query, groupMasks, maxResults);

        [McpServerTool(Name = "auto_search"), Description("Searches the groups selected in show_group_selector for the terms in the user's message.")]
        public static Task<string> AutoSearch(SearchToolHandler searchHandler, string userMessage, bool deepAnalyze = false)
            => searchHandler.AutoSearch(userMessage, _selectedGroupMasks, deepAnalyze);

        [McpServerTool(Name = "search_in_files"), Description("Searches the given files for a text and shows each match with its surrounding lines.")]
        public static Task<string> SearchInFiles(SearchToolHandler searchHandler, string query, List<string> filePaths, int contextLines = 3)
            => searchHandler.SearchInFiles(query, filePaths, contextLines);

        [McpServerTool(Name = "get_file_outline"), Description("Lists the classes, functions and other members of a file with their line numbers.")]
        public static Task<string> GetFileOutline(SearchToolHandler searchHandler, string filePath)
            => searchHandler.GetFileOutline(filePath);

        [McpServerTool(Name = "expand_context"), Description("Expands hit line numbers in files into blocks of surrounding source, merging hits that lie close together.")]
        public static string ExpandContext(ContextExpansionToolHandler contextHandler, List<FileHitRequest> hits, int contextBefore = 2, int contextAfter = 5, int mergeGap = 8, int maxTotalLines = 1000)
            => JsonSerializer.Serialize(contextHandler.ExpandContext(hits, contextBefore, contextAfter, mergeGap, maxTotalLines));
    }
}
