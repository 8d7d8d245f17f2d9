// Stand-in for Windows Management Instrumentation (System.Management), which only runs on
// Windows. It holds the instances a test puts in per class and answers "SELECT ... FROM Class"
// with them; like WMI, a query it cannot answer throws, and a property left out of the SELECT
// cannot be read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management;

public static class Wmi
{
    internal static readonly Dictionary<string, List<Dictionary<string, object?>>> Classes =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Puts in one instance of a class, its values typed as WMI gives them.</summary>
    public static void Add(string className, Dictionary<string, object?> values)
    {
        if (!Classes.TryGetValue(className, out var list)) Classes[className] = list = new();
        list.Add(values);
    }

    public static void Clear() => Classes.Clear();
}

public class ManagementBaseObject
{
    private readonly Dictionary<string, object?> _values;
    private readonly string[] _selected;

    internal ManagementBaseObject(Dictionary<string, object?> values, string[] selected) =>
        (_values, _selected) = (values, selected);

    public object? this[string name] =>
        _selected.Contains("*") || _selected.Contains(name, StringComparer.OrdinalIgnoreCase)
            ? _values.GetValueOrDefault(name)
            : throw new InvalidOperationException("Not found: " + name);
}

// Every class a test puts in answers in any namespace, so the scope needs no more than its path.
public class ManagementScope
{
    public ManagementScope(string path) { }
}

public class ObjectQuery(string queryString)
{
    public string QueryString { get; } = queryString;
}

public sealed partial class ManagementObjectSearcher : IDisposable
{
    private readonly ObjectQuery query;

    public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) => this.query = query;

    public ManagementObjectSearcher(string query) => this.query = new ObjectQuery(query);

    [GeneratedRegex(@"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex Select();

    public IEnumerable<ManagementBaseObject> Get()
    {
        var match = Select().Match(query.QueryString);
        if (!match.Success || !Wmi.Classes.TryGetValue(match.Groups[2].Value, out var instances))
            throw new InvalidOperationException("Invalid query: " + query.QueryString);

        var selected = match.Groups[1].Value.Split(',', StringSplitOptions.TrimEntries);
        return instances.Select(values => new ManagementBaseObject(values, selected)).ToList();
    }

    public void Dispose() { }
}

public static class ManagementDateTimeConverter
{
    /// <summary>A CIM datetime, yyyymmddHHMMSS.mmmmmm+UUU; the offset is left out here.</summary>
    public static DateTime ToDateTime(string dmtf) =>
        DateTime.ParseExact(dmtf[..14], "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
}
