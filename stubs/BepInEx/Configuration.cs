// Stand-in for BepInEx's configuration (BepInEx.Configuration): settings bound by section and key,
// held to their acceptable values, with an event when one changes. Kept in memory only.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();

    public event EventHandler SettingChanged;

    /// <summary>The entries in the order they were bound, as a settings menu lists them.</summary>
    public ICollection<ConfigEntryBase> Values => _entries.Values;

    /// <summary>Binding a setting again returns the entry that is already there.</summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        var definition = new ConfigDefinition(section, key);
        if (!_entries.TryGetValue(definition, out var entry))
        {
            entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(string.Empty));
            _entries.Add(definition, entry);
        }
        return (ConfigEntry<T>)entry;
    }

    internal void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
}

public sealed record ConfigDefinition(string Section, string Key);

public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
{
    public string Description { get; } = description;
    public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
}

public abstract class ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
{
    public ConfigFile ConfigFile { get; } = configFile;
    public ConfigDefinition Definition { get; } = definition;
    public ConfigDescription Description { get; } = description;
    public Type SettingType { get; } = settingType;
    public object DefaultValue { get; } = defaultValue;
    public abstract object BoxedValue { get; set; }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(configFile, definition, typeof(T), defaultValue, description)
    {
        _value = Accept(defaultValue);
    }

    /// <summary>A value outside the acceptable ones is brought inside them first.</summary>
    public T Value
    {
        get => _value;
        set
        {
            value = Accept(value);
            if (!EqualityComparer<T>.Default.Equals(_value, value))
            {
                _value = value;
                ConfigFile.OnSettingChanged();
            }
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }

    private T Accept(T value) => Description.AcceptableValues is { } acceptable ? (T)acceptable.Clamp(value) : value;
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
}

public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
{
    public T MinValue { get; } = minValue;
    public T MaxValue { get; } = maxValue;

    public override object Clamp(object value) =>
        MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
}

/// <summary>A value not in the list becomes the list's first.</summary>
public sealed class AcceptableValueList<T>(params T[] acceptableValues) : AcceptableValueBase where T : IEquatable<T>
{
    public T[] AcceptableValues { get; } = acceptableValues;

    public override object Clamp(object value) => Array.IndexOf(AcceptableValues, value) >= 0 ? value : AcceptableValues[0];
}
