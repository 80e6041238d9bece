// Stand-in for Windows' WMI (System.Management): runs the WQL queries WindowsSecurityService asks
// over the instances that the machine file (see Machine.cs) lists per namespace and class.
using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using WindowsStandIn;

namespace System.Management;

public class ManagementObjectSearcher(string scope, string query)
{
    private static readonly Regex Wql = new(@"^SELECT \* FROM (\w+)(?: WHERE (\w+) (?:= (TRUE|FALSE|-?\d+|'[^']*')|(IS NOT NULL)))?$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Answers the class's instances that pass the WHERE clause; an unknown namespace or class has
    /// none.
    /// </summary>
    public ManagementObjectCollection Get()
    {
        Match match = Wql.Match(query.Trim());
        if (!match.Success)
            throw new ArgumentException($"Query not supported: {query}");
        var instances = (Machine.Section("Wmi")?[scope]?[match.Groups[1].Value] as JsonArray ?? [])
            .Select(instance => new ManagementObject((JsonObject)instance!));
        if (match.Groups[2].Success)
        {
            string property = match.Groups[2].Value;
            instances = match.Groups[4].Success
                ? instances.Where(instance => instance[property] != null)
                : instances.Where(instance => IsEqual(instance[property], match.Groups[3].Value));
        }
        return new ManagementObjectCollection(instances.ToList());
    }

    private static bool IsEqual(object? value, string literal) => literal.ToUpperInvariant() switch
    {
        "TRUE" => value is true,
        "FALSE" => value is false,
        _ when literal.StartsWith('\'') => string.Equals(value as string, literal.Trim('\''), StringComparison.OrdinalIgnoreCase),
        _ => value is int or ushort or uint or ulong && Convert.ToDecimal(value) == decimal.Parse(literal, CultureInfo.InvariantCulture)
    };
}

public class ManagementObjectCollection(List<ManagementObject> objects) : IEnumerable
{
    public IEnumerator GetEnumerator() => objects.GetEnumerator();
}

/// <summary>
/// One instance. true/false are bool, text is string (a datetime too, as WMI gives it), a whole
/// number is int, and {"UInt16": 1}, {"UInt32": 3}, {"UInt64": 5000000000} or {"UInt32[]": [1, 2]}
/// give those types.
/// </summary>
public class ManagementObject(JsonObject properties)
{
    public object? this[string propertyName] => properties[propertyName] switch
    {
        JsonObject typed when typed.Count == 1 => TypedValue(typed.First().Key, typed.First().Value!),
        JsonValue value => value.GetValueKind() switch
        {
            JsonValueKind.True or JsonValueKind.False => value.GetValue<bool>(),
            JsonValueKind.String => value.GetValue<string>(),
            _ => value.GetValue<int>()
        },
        _ => null
    };

    private static object TypedValue(string type, JsonNode value) => type.ToUpperInvariant() switch
    {
        "UINT16" => value.GetValue<ushort>(),
        "UINT32" => value.GetValue<uint>(),
        "UINT64" => value.GetValue<ulong>(),
        "UINT32[]" => value.AsArray().Select(item => item!.GetValue<uint>()).ToArray(),
        _ => throw new NotSupportedException($"WMI type {type}")
    };
}

public static class ManagementDateTimeConverter
{
    /// <summary>
    /// Reads a DMTF datetime, yyyyMMddHHmmss.ffffff and the offset from UTC in minutes
    /// ("20261201083000.000000+060"), as local time.
    /// </summary>
    public static DateTime ToDateTime(string dmtfDate)
    {
        var time = DateTime.ParseExact(dmtfDate[..21], "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
        var offset = TimeSpan.FromMinutes(int.Parse(dmtfDate[21..], CultureInfo.InvariantCulture));
        return new DateTimeOffset(time, offset).LocalDateTime;
    }
}
