using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ValneTra.Fonts;

/// <summary>
/// Finds the fonts installed for POG Fonts, which other mods supply as a folder containing a
/// pogfont.json descriptor next to the font file:
/// <code>
/// {
///   "name": "Crimson Text",
///   "target": "Rounded Mplus 1c Bold SDF",
///   "font": "crimson.ttf",
///   "sample": "…"
/// }
/// </code>
/// "name" is the label shown in the config page, "target" is the game font's asset name, and "sample"
/// is text the font is known to add a character to, used to check an install worked. A font with no
/// pogfont.json still works if put into UserData/POGFonts/&lt;game font name&gt;/ itself, with the file
/// as its only font and no sample, so it cannot be checked.
/// </summary>
internal static class FontCatalog
{
    public const string DescriptorName = "pogfont.json";
    /// <summary>
    /// Descriptors with a higher "format" are skipped. A missing format counts as this one.
    /// </summary>
    public const int DescriptorFormat = 1;

    private static readonly string[] FontExtensions = new[] { ".ttf", ".otf" };

    /// <summary>Game font names shown in place of their asset names, to make the config page readable.</summary>
    private static readonly Dictionary<string, string> Labels = new()
    {
        ["PasseroOne-Regular SDF"] = "Menu font",
    };

    public static List<FontSlot> Build( string modsFolder, string userFolder, Action<string> info, Action<string> warn )
    {
        var slots = new List<FontSlot>();
        // Mods folder descriptors come first, so on a name clash within a target the mod's font is
        // kept and the later one is skipped.
        var mods = Find( modsFolder, DescriptorName, warn ).Concat( Find( userFolder, DescriptorName, warn ) ).ToList();

        foreach ( var path in mods )
        {
            var read = ReadDescriptor( path, warn );
            if ( read != null )
                Add( read.Value.Target, read.Value.Choice, path );
        }

        if ( Directory.Exists( userFolder ) )
        {
            // Font files with no descriptor are installed one per game font folder: The folder is the name
            // of the game font to add letters to, and every TTF/OTF in it is an option, named after its
            // file. Folders whose descriptor is in use belong to that mod.
            var claimed = new HashSet<string>( mods.Select( Path.GetDirectoryName )!, StringComparer.OrdinalIgnoreCase );
            foreach ( var folder in Directory.GetDirectories( userFolder ).OrderBy( d => d, StringComparer.OrdinalIgnoreCase ) )
            {
                if ( claimed.Contains( folder ) )
                    continue;
                // The extension is lower-cased first, so ".TTF" counts too.
                foreach ( var font in Directory.GetFiles( folder ).Where( f => FontExtensions.Contains( Path.GetExtension( f ).ToLowerInvariant() ) ).OrderBy( f => f, StringComparer.OrdinalIgnoreCase ) )
                {
                    var name = Path.GetFileNameWithoutExtension( font );
                    // The folder names the target and the file name the option, so "a.ttf" and
                    // "a.otf" in one folder give one option and the second is skipped.
                    Add( Path.GetFileName( folder ), new FontChoice { Name = name, FontFile = font }, font );
                }
            }
        }

        // Has refuses the name Vanilla, which can leave a slot with no choices. Such slots are
        // dropped.
        return slots.Where( s => s.Choices.Count > 0 ).ToList();

        void Add( string target, FontChoice choice, string source )
        {
            var slot = Slot( target );
            if ( slot.Has( choice.Name ) )
            {
                warn( $"skipped {source}: a font named \"{choice.Name}\" is already installed for {target}" );
                return;
            }
            slot.Choices.Add( choice );
            // The first font added for a target becomes its default, so the sorted search order
            // decides it.
            slot.DefaultName ??= choice.Name;
            info( $"font \"{choice.Name}\" for {target} ({source})" );
        }

        FontSlot Slot( string target )
        {
            // Targets are compared case-sensitively, like the asset names they are matched
            // against.
            var found = slots.Find( s => s.Target == target );
            if ( found == null )
            {
                found = new FontSlot { Target = target, Label = Labels.TryGetValue( target, out var label ) ? label : target };
                slots.Add( found );
            }
            return found;
        }
    }

    /// <summary>Descriptor paths under a folder, sorted, searched through subfolders too.</summary>
    private static IEnumerable<string> Find( string folder, string fileName, Action<string> warn )
    {
        if ( !Directory.Exists( folder ) )
            return Array.Empty<string>();
        try
        {
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive };
            // ToList runs the lazy search inside the try so its errors are caught here. Sorting
            // keeps defaults and clash outcomes independent of file system order.
            return Directory.EnumerateFiles( folder, fileName, options ).OrderBy( p => p, StringComparer.OrdinalIgnoreCase ).ToList();
        }
        catch ( Exception e )
        {
            warn( "could not search " + folder + ": " + e.Message );
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// The (game font name, installed font) parsed out of a font's pogfont.json, or null when the file
    /// is unusable, which is logged.
    /// </summary>
    private static (string Target, FontChoice Choice)? ReadDescriptor( string path, Action<string> warn )
    {
        try
        {
            // Trailing commas and comments are accepted so hand-edited descriptors still parse.
            using var doc = JsonDocument.Parse( File.ReadAllText( path ), new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip } );
            var root = doc.RootElement;

            // format is only ever raised for a change a newer POG Fonts would understand, so an older mod
            // meeting a newer descriptor skips it rather than misreading it.
            if ( root.TryGetProperty( "format", out var format ) && format.TryGetInt32( out var number ) && number > DescriptorFormat )
            {
                warn( $"skipped {path}: written for a newer POG Fonts (format {number}); update POG Fonts" );
                return null;
            }

            // A key with a non-string value counts as missing.
            string? Str( string key ) => root.TryGetProperty( key, out var v ) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

            var name = Str( "name" );
            var font = Str( "font" );
            var target = Str( "target" );
            if ( string.IsNullOrWhiteSpace( name ) || string.IsNullOrWhiteSpace( font ) || string.IsNullOrWhiteSpace( target ) )
            {
                warn( "skipped " + path + ": \"name\", \"font\" and \"target\" are required" );
                return null;
            }

            // "font" is relative to the descriptor's folder. An absolute path replaces it under
            // Path.Combine.
            var fontFile = Path.GetFullPath( Path.Combine( Path.GetDirectoryName( path )!, font ) );
            if ( !File.Exists( fontFile ) )
            {
                warn( $"skipped {path}: font file {fontFile} not found" );
                return null;
            }

            return (target, new FontChoice { Name = name, FontFile = fontFile, Sample = Str( "sample" ) });
        }
        catch ( Exception e )
        {
            warn( "skipped " + path + ": " + e.Message );
            return null;
        }
    }
}
