// Stand-in for the Windows host: the machine whose WMI and registry the stand-in answers from.
using System.Text.Json.Nodes;

namespace WindowsStandIn;

/// <summary>
/// The machine is the JSON file named by WINDOWS_STANDIN, read again on each call so a caller can
/// change machines between calls. Without the variable the machine is empty. Names compare
/// case-insensitively.
/// </summary>
internal static class Machine
{
    public static JsonObject? Section(string name)
    {
        string? path = Environment.GetEnvironmentVariable("WINDOWS_STANDIN");
        if (string.IsNullOrEmpty(path)) return null;
        var machine = JsonNode.Parse(File.ReadAllText(path), new JsonNodeOptions { PropertyNameCaseInsensitive = true });
        return machine?[name] as JsonObject;
    }
}
