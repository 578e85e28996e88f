/*
 * Turns the group list fetched through HawkeyeClient into either a Markdown table for display or a
 * plain list of (Mask, Name) pairs. Both methods call the client on every use and keep no state
 * beyond the client reference. Both turn failures into return values rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace HawkeyeAIBridge.Tools
{
    // Group management tool handler
    public class GroupToolHandler
    {
        private readonly HawkeyeClient _hawkeyeClient;

        public GroupToolHandler(HawkeyeClient hawkeyeClient)
        {
            _hawkeyeClient = hawkeyeClient;
        }

        public async Task<string> GetGroupsFormatted()
        {
            try
            {
                var groupsInfo = await _hawkeyeClient.GetGroups();

                // A null reply, a null list and an empty list all lead to the same message.
                if (groupsInfo?.Groups == null || !groupsInfo.Groups.Any())
                {
                    return "❌ No groups found. Make sure Hawkeye is configured.";
                }

                var output = new StringBuilder();
                output.AppendLine($"**Available Hawkeye Groups** ({groupsInfo.Groups.Count} total)");
                output.AppendLine($"*Indexing {groupsInfo.Files} files*\n");
                output.AppendLine("|   Mask | Group Name |");
                output.AppendLine("|--------|-----------|");

                // Masks that parse as integers sort numerically, and anything else gets
                // int.MaxValue and goes last: masks "10", "2" and "abc" come out as 2, 10, abc.
                // OrderBy keeps reply order among ties.
                foreach (var group in groupsInfo.Groups.OrderBy(g =>
                    int.TryParse(g.Mask, out int mask) ? mask : int.MaxValue))
                {
                    // The ,-4 and ,-25 alignments left-justify and pad to those widths; longer
                    // values are printed whole, not cut.
                    output.AppendLine($"| `{group.Mask,-4}` | {group.Name,-25} |");
                }

                output.AppendLine("\n💡 **Use `show_group_selector` to open the interactive group chooser.**");

                return output.ToString();
            }
            catch (Exception ex)
            {
                return $"❌ Error fetching groups: {ex.Message}";
            }
        }

        public async Task<List<(string Mask, string Name)>> GetGroups()
        {
            try
            {
                var groupsInfo = await _hawkeyeClient.GetGroups();
                // A missing list or any exception yields an empty list, so callers cannot tell a
                // failed fetch from a reply with no groups.
                return groupsInfo?.Groups?.Select(g => (g.Mask, g.Name)).ToList()
                    ?? new List<(string, string)>();
            }
            catch
            {
                return new List<(string, string)>();
            }
        }
    }
}
