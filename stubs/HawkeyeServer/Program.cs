// Stand-in for the Hawkeye code-search server, which cannot be had here. It serves the two
// requests HawkeyeClient makes, over the files of the folders it is given, one group per folder:
//   dotnet run --project stubs/HawkeyeServer -- --urls http://127.0.0.1:5005 FOLDER [FOLDER...]
using System;
using System.IO;
using System.Linq;
using HawkeyeAIBridge.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

// Folders are the arguments that are neither an option nor an option's value.
var folders = args.Where((arg, i) => !arg.StartsWith("--") && (i == 0 || !args[i - 1].StartsWith("--"))).ToArray();
var app = WebApplication.CreateBuilder(args.Except(folders).ToArray()).Build();

// Mask "1", "2", ... in the order given; files holding a NUL byte are not indexed.
var groups = folders.Select((folder, i) =>
{
    var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
    var files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
        .Where(file => !File.ReadAllBytes(file).Contains((byte)0))
        .ToList();
    return (Mask: (i + 1).ToString(), Name: Path.GetFileName(root), Files: files);
}).ToList();

app.MapGet("/groups", () => Results.Json(new HawkeyeGroupsResponse
{
    Files = groups.Sum(g => g.Files.Count),
    Groups = groups.Select(g => new HawkeyeGroup { Mask = g.Mask, Name = g.Name }).ToList()
}));

// Every line that holds the query, case-insensitively, in the chosen groups (all when none).
app.MapGet("/search", (string query, [FromQuery(Name = "groups")] string? masks, int? max) =>
{
    var chosen = masks?.Split(',', StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
    var hits = groups.Where(g => chosen.Length == 0 || chosen.Contains(g.Mask))
        .SelectMany(g => g.Files)
        .SelectMany(file => File.ReadLines(file).Select((text, i) => new HawkeyeHit { File = file, Line = i + 1, Result = text }))
        .Where(hit => hit.Result!.Contains(query, StringComparison.OrdinalIgnoreCase))
        .ToList();
    return Results.Json(new HawkeyeSearchResponse
    {
        Files = hits.Select(h => h.File).Distinct().Count(),
        Total = hits.Count,
        FoundHits = hits.Take(max ?? hits.Count).ToList()
    });
});

app.Run();
