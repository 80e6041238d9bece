// Stand-in for Windows' registry (Microsoft.Win32.Registry and RegistryKey): answers from the keys
// that the machine file (see Machine.cs) lists under "Registry" by their full path.
using System.Text.Json;
using System.Text.Json.Nodes;
using WindowsStandIn;

namespace Microsoft.Win32;

public static class Registry
{
    public static RegistryKey LocalMachine { get; } = new("HKEY_LOCAL_MACHINE", null);
}

/// <summary>
/// A key exists when it is listed or a key under it is. Its subkeys are the keys listed under it.
/// </summary>
public sealed class RegistryKey : IDisposable
{
    private readonly string _path;
    private readonly JsonObject? _keys;

    internal RegistryKey(string path, JsonObject? keys)
    {
        _path = path;
        _keys = keys;
    }

    public RegistryKey? OpenSubKey(string name)
    {
        string path = $@"{_path}\{name}";
        JsonObject? keys = Machine.Section("Registry");
        bool exists = keys != null && keys.Any(key => key.Key.Equals(path, StringComparison.OrdinalIgnoreCase)
            || key.Key.StartsWith(path + @"\", StringComparison.OrdinalIgnoreCase));
        return exists ? new RegistryKey(path, keys) : null;
    }

    /// <summary>
    /// A null name is the key's default value. Text is REG_SZ (string), a number REG_DWORD (int).
    /// </summary>
    public object? GetValue(string? name) => _keys?[_path]?[name ?? ""] is JsonValue value
        ? value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : value.GetValue<int>()
        : null;

    public string[] GetSubKeyNames() => (_keys ?? [])
        .Where(key => key.Key.StartsWith(_path + @"\", StringComparison.OrdinalIgnoreCase))
        .Select(key => key.Key.Substring(_path.Length + 1).Split('\\')[0])
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    public void Dispose()
    {
    }
}
