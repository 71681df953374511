using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MelonLoader;

namespace ValneTra.Fonts;

/// <summary>
/// Each font's MelonPreferences entry, named after the game font it serves.
/// </summary>
internal sealed class FontSettings
{
    public const string Category = "POG_Fonts";

    private readonly MelonPreferences_Category _category;
    private readonly Dictionary<FontSlot, MelonPreferences_Entry<string>> _entries = new();

    public FontSettings() => _category = MelonPreferences.CreateCategory( Category, "POG Fonts" );

    public event Action? Changed;

    /// <summary>Registers a slot's font selection, with the label shown on the config page.</summary>
    public void Bind( FontSlot slot )
    {
        // Every other character becomes an underscore, e.g. "PasseroOne-Regular SDF" gives
        // "PasseroOne_Regular_SDF". Targets differing only in such characters share a key.
        var key = Regex.Replace( slot.Target, @"[^A-Za-z0-9_]", "_" );
        // An existing entry keeps its saved value. The default applies only when the entry is
        // first created.
        var entry = _category.GetEntry<string>( key )
                    ?? _category.CreateEntry( key, slot.DefaultName, slot.Label,
                        "Font that adds letters to the game font \"" + slot.Target + "\": " + string.Join( ", ", slot.OptionNames() ) );
        entry.OnEntryValueChanged.Subscribe( (_, _) => Changed?.Invoke() );
        _entries[slot] = entry;
    }

    /// <summary>The font a slot has chosen, or its default when nothing has been chosen.</summary>
    public string Selected( FontSlot slot ) => !_entries.TryGetValue( slot, out var entry ) ? slot.DefaultName : slot.Has( entry.Value ) ? entry.Value : slot.DefaultName;

    /// <summary>True when a slot's saved font is not installed.</summary>
    public bool StoredIsUnknown( FontSlot slot, out string stored )
    {
        stored = _entries.TryGetValue( slot, out var entry ) ? entry.Value : null!;
        return stored != null && !slot.Has( stored );
    }

    public void Select( FontSlot slot, string name )
    {
        if ( !slot.Has( name ) || !_entries.TryGetValue( slot, out var entry ) || entry.Value == name )
            return;
        entry.Value = name;
        // Written at once, so the file holds the choice without waiting for the game to close.
        _category.SaveToFile( false );
    }
}
