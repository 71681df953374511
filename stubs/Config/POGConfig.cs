// Stand-in for the config menu mod (namespace ValneTra.Config): the entries and pages that mods register, kept so
// that the menu (here the stand-in game) can list them, show each slider's option and move sliders.
using System;
using System.Collections.Generic;

namespace ValneTra.Config
{
    public abstract class ConfigEntry
    {
        protected ConfigEntry( string label ) => Label = label;

        public string Label { get; }
    }

    /// <summary>A slider over named options, read and moved through the mod's own getter and setter.</summary>
    public sealed class OptionsSliderEntry : ConfigEntry
    {
        private readonly Func<int> _get;
        private readonly Action<int> _set;

        public OptionsSliderEntry( string label, Func<int> get, Action<int> set, string[] options ) : base( label )
        {
            _get = get;
            _set = set;
            Options = options;
        }

        public string[] Options { get; }

        /// <summary>The option shown; setting it moves the slider as the player does.</summary>
        public int Index
        {
            get => _get();
            set => _set( value );
        }
    }

    public sealed record ModInfo( string Version, string Description, string Author );

    public sealed record Page( string Name, List<ConfigEntry> Entries, ModInfo Info );

    public static class POGConfig
    {
        /// <summary>The registered pages, in the order the menu shows them.</summary>
        public static List<Page> Pages { get; } = new();

        /// <summary>Adds a page to the menu; a page registered again under its name replaces the old one.</summary>
        public static void Register( string pageName, List<ConfigEntry> entries, ModInfo info )
        {
            Pages.RemoveAll( p => p.Name == pageName );
            Pages.Add( new Page( pageName, entries, info ) );
        }
    }
}
