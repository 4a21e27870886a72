/*
 * Saves and loads ProjectData as indented JSON files, and reading matches property names in any
 * letter case.
 */
using System.IO;
using System.Text.Json;
using ObviLix.Models;

namespace ObviLix.Services;

public sealed class ProjectService
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public void Save(string path, ProjectData data)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(data, Options));
    }

    public ProjectData Load(string path)
    {
        var json = File.ReadAllText(path);
        // A file holding the JSON literal null yields a fresh empty ProjectData; missing files and
        // malformed JSON still throw.
        return JsonSerializer.Deserialize<ProjectData>(json, Options) ?? new ProjectData();
    }
}
