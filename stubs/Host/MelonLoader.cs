// Stand-in for MelonLoader, the mod loader that hosts the mod in the game: the attribute that names a
// mod's class, the mod base class and its logger, the game's folders, and the preferences kept in
// UserData/MelonPreferences.cfg. Only what the mod and the stand-in game call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Tomlyn;
using Tomlyn.Model;

namespace MelonLoader
{
    /// <summary>Names a mod assembly's mod class; the loader finds the mod through it.</summary>
    [AttributeUsage( AttributeTargets.Assembly )]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute( Type type, string name, string version, string author )
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    /// <summary>A mod: the loader calls these as the game runs.</summary>
    public abstract class MelonMod
    {
        private MelonLogger.Instance? _logger;

        /// <summary>A logger named after the mod's MelonInfo name.</summary>
        public MelonLogger.Instance LoggerInstance
            => _logger ??= new MelonLogger.Instance( GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? GetType().Name );

        public virtual void OnInitializeMelon() { }

        public virtual void OnSceneWasLoaded( int buildIndex, string sceneName ) { }

        public virtual void OnUpdate() { }
    }

    public static class MelonLogger
    {
        /// <summary>Writes one line a message on standard output, with the mod's name.</summary>
        public sealed class Instance
        {
            private readonly string _name;

            public Instance( string name ) => _name = name;

            public void Msg( string text ) => Console.WriteLine( $"[{_name}] {text}" );

            public void Warning( string text ) => Console.WriteLine( $"[{_name}] [Warning] {text}" );

            public void Error( string text ) => Console.WriteLine( $"[{_name}] [Error] {text}" );
        }
    }

    public static class MelonPreferences
    {
        internal static string FilePath => Path.Combine( Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg" );

        public static MelonPreferences_Category CreateCategory( string identifier, string displayName ) => new( identifier );

        /// <summary>The preferences file as a TOML table, empty when there is no file.</summary>
        internal static TomlTable ReadFile() => File.Exists( FilePath ) ? Toml.ToModel( File.ReadAllText( FilePath ) ) : new TomlTable();
    }

    /// <summary>A [section] of the preferences file.</summary>
    public sealed class MelonPreferences_Category
    {
        private readonly string _identifier;
        private readonly Dictionary<string, MelonPreferences_Entry> _entries = new();

        internal MelonPreferences_Category( string identifier ) => _identifier = identifier;

        /// <summary>The entry made under that name, or null.</summary>
        public MelonPreferences_Entry<T>? GetEntry<T>( string identifier )
            => _entries.TryGetValue( identifier, out var entry ) ? entry as MelonPreferences_Entry<T> : null;

        /// <summary>A new entry, holding the value saved for it in the file, else the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>( string identifier, T default_value, string display_name, string description )
        {
            var value = default_value;
            if ( MelonPreferences.ReadFile().TryGetValue( _identifier, out var section ) && section is TomlTable table
                 && table.TryGetValue( identifier, out var saved ) && saved is T typed )
                value = typed;
            var entry = new MelonPreferences_Entry<T>( value );
            _entries[identifier] = entry;
            return entry;
        }

        /// <summary>Writes this section's entries into the file, keeping the rest of the file.</summary>
        public void SaveToFile( bool printmsg )
        {
            var file = MelonPreferences.ReadFile();
            var section = file.TryGetValue( _identifier, out var existing ) && existing is TomlTable table ? table : new TomlTable();
            foreach ( var (identifier, entry) in _entries )
                section[identifier] = entry.BoxedValue;
            file[_identifier] = section;
            Directory.CreateDirectory( Path.GetDirectoryName( MelonPreferences.FilePath )! );
            File.WriteAllText( MelonPreferences.FilePath, Toml.FromModel( file ) );
        }
    }

    public abstract class MelonPreferences_Entry
    {
        internal abstract object BoxedValue { get; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        private T _value;

        internal MelonPreferences_Entry( T value ) => _value = value;

        /// <summary>Called with the old and the new value whenever the value changes.</summary>
        public MelonEvent<T, T> OnEntryValueChanged { get; } = new();

        public T Value
        {
            get => _value;
            set
            {
                if ( EqualityComparer<T>.Default.Equals( _value, value ) )
                    return;
                var old = _value;
                _value = value;
                OnEntryValueChanged.Invoke( old, value );
            }
        }

        internal override object BoxedValue => _value!;
    }

    public sealed class MelonEvent<T1, T2>
    {
        private readonly List<Action<T1, T2>> _handlers = new();

        public void Subscribe( Action<T1, T2> handler ) => _handlers.Add( handler );

        internal void Invoke( T1 first, T2 second )
        {
            foreach ( var handler in _handlers.ToArray() )
                handler( first, second );
        }
    }
}

namespace MelonLoader.Utils
{
    /// <summary>The game's folders; the host sets the game folder.</summary>
    public static class MelonEnvironment
    {
        public static string GameRootDirectory { get; set; } = Directory.GetCurrentDirectory();

        public static string ModsDirectory => Path.Combine( GameRootDirectory, "Mods" );

        public static string UserDataDirectory => Path.Combine( GameRootDirectory, "UserData" );
    }
}
