/*
 * Builds one config-page slider per font slot, whose positions are Vanilla followed by the slot's
 * installed fonts, and reads and writes each choice only through the two callbacks passed in.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ValneTra.Config;

namespace ValneTra.Fonts;

internal static class ConfigPage
{
    /// <summary>
    /// Keeping this method out of its caller means that a missing config assembly fails only when
    /// this method is called, where the caller can catch the error.
    /// </summary>
    [MethodImpl( MethodImplOptions.NoInlining )]
    public static void Register( List<FontSlot> slots, Func<FontSlot, string> selected, Action<FontSlot, string> select )
    {
        var entries = new List<ConfigEntry>();
        foreach ( var slot in slots )
        {
            var options = slot.OptionNames();
            // An unknown saved name gives IndexOf -1, which is shown as position 0 (Vanilla), and
            // out-of-range positions are clamped to a valid option before being passed to select.
            entries.Add( new OptionsSliderEntry( slot.Label,
                () => Math.Max( 0, Array.IndexOf( options, selected( slot ) ) ),
                i => select( slot, options[Math.Clamp( i, 0, options.Length - 1 )] ),
                options ) );
        }

        POGConfig.Register( "POG Fonts", entries, new ModInfo( FontsMod.VERSION, "Font manager: for each game font, pick Vanilla or one of the installed font mods. A font file put into UserData/POGFonts/<game font name>/ shows up here after a restart.", "fontsmith" ) );
    }
}
