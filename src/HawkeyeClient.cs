/*
 * Wraps the Hawkeye HTTP API in two GET calls whose JSON bodies are deserialized into the response
 * models. The base address is read from the environment once, when the client is created.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using HawkeyeAIBridge.Models;

namespace HawkeyeAIBridge
{
    // HTTP client for the Hawkeye server at HAWKEYE_URL (default http://localhost:5005/)
    public class HawkeyeClient
    {
        private readonly HttpClient _httpClient = new()
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("HAWKEYE_URL") ?? "http://localhost:5005/")
        };

        public Task<HawkeyeGroupsResponse?> GetGroups()
        {
            return _httpClient.GetFromJsonAsync<HawkeyeGroupsResponse>("groups");
        }

        // No masks means every group.
        public Task<HawkeyeSearchResponse?> Search(string query, List<string>? groupMasks, int max)
        {
            // The masks are joined with commas and escaped as a single value, so ["1","2"] is sent
            // as groups=1%2C2 and null masks send an empty groups parameter.
            var groups = Uri.EscapeDataString(string.Join(",", groupMasks ?? new List<string>()));
            return _httpClient.GetFromJsonAsync<HawkeyeSearchResponse>($"search?query={Uri.EscapeDataString(query)}&groups={groups}&max={max}");
        }
    }
}
