/*
 * Builds the font page of the config menu from the font slots, with one entry per slot that reads
 * and writes its choice through the two callbacks the caller passes in. Registration first tries
 * choice rows with descriptions and filter tags. If the config library lacks those types or
 * methods, it falls back to slider entries over the plain option names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValneTra.Fonts;

// The "POG Fonts" page in the POG config menu. One picker per font slot.
internal static class ConfigPage
{
    private const string PageName = "POG Fonts";
    /// <summary>
    /// Each option carries exactly one of these three tags, so every option shows under one filter.
    /// </summary>
    private const string TagOriginal = "Original";
    private const string TagMods = "Font mods";
    private const string TagGame = "Game fonts";

    /// <summary>
    /// NoInlining on the list method keeps its body compiled on its own, so a missing config type
    /// surfaces as an exception at the call inside this try.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void Register(List<FontSlot> slots, Func<FontSlot, string> selected, Action<FontSlot, string> select)
    {
        try
        {
            RegisterWithLists(slots, selected, select);
        }
        catch (Exception e) when (e is TypeLoadException || e is MissingMethodException)
        {
            RegisterWithSliders(slots, selected, select);
        }
    }

    private static Config.ModInfo Info() => new(
        "1.2.0",
        "Font manager: pick the font for each kind of text in the game. A chosen font draws "
        + "the letters it has; the rest stay as in the original. A font file put into "
        + "UserData/POGFonts/<game font name>/ shows up here after a restart.",
        "nightquill");

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void RegisterWithLists(List<FontSlot> slots, Func<FontSlot, string> selected, Action<FontSlot, string> select)
    {
        var entries = new List<Config.ConfigEntry>();
        foreach (var slot in slots)
        {
            var options = slot.Options.Select(o => ToOption(slot, o)).ToList();
            var row = new Config.ChoiceRow(
                slot.Label,
                () => selected(slot),
                v => select(slot, v),
                options).Filters(TagOriginal, TagMods, TagGame);
            // The slot gets a description only when this returns text; otherwise the row has none.
            var fallback = GameFonts.Use(slot.Target);
            if (fallback != null) row.Description(fallback);
            entries.Add(row);
        }
        Config.POGConfig.Register(PageName, entries, Info());
    }

    private static Config.Option ToOption(FontSlot slot, FontOption o)
    {
        var game = GameFonts.Display(slot.Target);
        // A replacement with its own font file counts as a font mod; one without names a game font
        // instead.
        if (o.Kind == OptionKind.Replace && o.Choice != null)
            return new Config.Option(o.Name, o.Choice.Name,
                "Draws this text; letters it lacks stay as in the original",
                new[] { TagMods });
        if (o.Kind == OptionKind.Replace)
            return new Config.Option(o.Name, GameFonts.Display(o.GameFont) + " (game font)",
                "The game's " + GameFonts.Display(o.GameFont) + "; letters it lacks stay as in the original",
                new[] { TagGame });
        // With add-ons A and B the original option reads ", with letters from A, B"; with none it
        // reads ", unchanged".
        var added = slot.AddOns.Count > 0 ? ", with letters from " + string.Join(", ", slot.AddOns.Select(c => c.Name)) : ", unchanged";
        return new Config.Option(o.Name, game + " (original)",
            "The game's own font for this text" + added,
            new[] { TagOriginal });
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void RegisterWithSliders(List<FontSlot> slots, Func<FontSlot, string> selected, Action<FontSlot, string> select)
    {
        var entries = new List<Config.ConfigEntry>();
        foreach (var slot in slots)
        {
            var options = slot.OptionNames();
            entries.Add(new Config.OptionsSliderEntry(
                slot.Label,
                () => Math.Max(0, Array.IndexOf(options, selected(slot))),
                i => select(slot, options[Math.Clamp(i, 0, options.Length - 1)]),
                options));
        }
        Config.POGConfig.Register(PageName, entries, Info());
    }
}
