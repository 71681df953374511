using System.Collections.Generic;

namespace ValneTra.Fonts;

/// <summary>A game font and the installed fonts that can be added to it.</summary>
internal sealed class FontSlot
{
    public const string Vanilla = "Vanilla";

    public string Target = null!;
    public string Label = null!;
    public string? DefaultName;
    public bool WarnedMissing;

    public readonly List<FontChoice> Choices = new();

    /// <summary>Vanilla first, then every installed font's name.</summary>
    public string[] OptionNames()
    {
        // Index 0 is always Vanilla, so option i + 1 is Choices[i]. E.g. two fonts give three
        // options.
        var names = new string[Choices.Count + 1];
        names[0] = Vanilla;
        for ( var i = 0; i < Choices.Count; i++ )
            names[i + 1] = Choices[i].Name;
        return names;
    }

    public FontChoice? Find( string name ) => Choices.Find( c => c.Name == name );

    /// <summary>
    /// Vanilla is always a valid setting, so no installed font can use that name.
    /// </summary>
    public bool Has( string name ) => name == Vanilla || Find( name ) != null;
}
