// Stand-in for the Windows registry (Microsoft.Win32.Registry), whose framework version only
// throws off Windows. Keys live in memory; a test fills them with CreateSubKey and SetValue.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey CurrentUser  = new();
    public static readonly RegistryKey LocalMachine = new();
}

public sealed class RegistryKey : IDisposable
{
    private readonly Dictionary<string, RegistryKey> _keys   = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, object>      _values = new(StringComparer.OrdinalIgnoreCase);

    public RegistryKey? OpenSubKey(string name) => Walk(name, create: false);

    public RegistryKey CreateSubKey(string name) => Walk(name, create: true)!;

    private RegistryKey? Walk(string name, bool create)
    {
        var key = this;
        foreach (var part in name.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!key._keys.TryGetValue(part, out var next))
            {
                if (!create) return null;
                key._keys[part] = next = new RegistryKey();
            }
            key = next;
        }
        return key;
    }

    /// <summary>
    /// Here only a direct child named exactly so is removed and a missing one is ignored; Windows
    /// follows backslash paths and throws ArgumentException when the key is missing.
    /// </summary>
    public void DeleteSubKeyTree(string name) => _keys.Remove(name);

    public string[] GetSubKeyNames() => _keys.Keys.ToArray();

    public object? GetValue(string name) => _values.GetValueOrDefault(name);

    public void SetValue(string name, object value) => _values[name] = value;

    public void Dispose() { }
}
