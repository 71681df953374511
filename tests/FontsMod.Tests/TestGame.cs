using System.Reflection;
using Il2CppTMPro;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using ValneTra.Config;

// The stand-ins keep static state: live objects, the clock, the registered pages.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace ValneTra.Fonts.Tests;

/// <summary>
/// A temporary game folder on freshly reset stand-ins, starting the mod as the stand-in loader does,
/// with the mod's log read from standard output.
/// </summary>
internal sealed class TestGame : IDisposable
{
    public const string FontFolder = "/usr/share/fonts/truetype/dejavu/";
    public const string Menu = "PasseroOne-Regular SDF";
    public const string Rounded = "Rounded Mplus 1c Bold SDF";

    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new();

    public TestGame()
    {
        MelonEnvironment.GameRootDirectory = Folder;
        Time.unscaledTime = 0f;
        foreach ( var live in Resources.FindObjectsOfTypeAll<UnityEngine.Object>() )
            UnityEngine.Object.Destroy( live );
        POGConfig.Pages.Clear();
        Console.SetOut( _log );
    }

    public string Folder { get; } = Directory.CreateTempSubdirectory( "fonts-mod-" ).FullName;

    public string Log => _log.ToString();

    public string UserFonts => Path.Combine( Folder, "UserData", "POGFonts" );

    public string Preferences => Path.Combine( Folder, "UserData", "MelonPreferences.cfg" );

    public MelonMod Start()
    {
        var info = typeof( FontsMod ).Assembly.GetCustomAttribute<MelonInfoAttribute>()!;
        var mod = (MelonMod)Activator.CreateInstance( info.SystemType )!;
        mod.OnInitializeMelon();
        return mod;
    }

    /// <summary>Runs the game's frames for that many seconds.</summary>
    public void Run( MelonMod mod, float seconds )
    {
        for ( var end = Time.unscaledTime + seconds; Time.unscaledTime < end; )
        {
            Time.unscaledTime += 0.1f;
            mod.OnUpdate();
        }
    }

    /// <summary>Writes a font mod's descriptor into Mods/&lt;folder&gt;/ and returns its path.</summary>
    public string FontMod( string folder, string descriptor )
    {
        var path = Path.Combine( Folder, "Mods", folder, "pogfont.json" );
        Directory.CreateDirectory( Path.GetDirectoryName( path )! );
        File.WriteAllText( path, descriptor );
        return path;
    }

    public static string Descriptor( string name, string target, string font, string sample = "" )
        => $$"""{ "name": "{{name}}", "target": "{{target}}", "font": "{{font}}", "sample": "{{sample}}" }""";

    /// <summary>Copies a DejaVu font into UserData/POGFonts/&lt;target&gt;/ under that file name.</summary>
    public string LooseFont( string target, string fileName, string dejaVu = "DejaVuSans.ttf" )
    {
        var path = Path.Combine( UserFonts, target, fileName );
        Directory.CreateDirectory( Path.GetDirectoryName( path )! );
        File.Copy( FontFolder + dejaVu, path );
        return path;
    }

    /// <summary>A game font as the game loads it, from a DejaVu font without Hebrew letters.</summary>
    public static TMP_FontAsset GameFont( string name, string dejaVu = "DejaVuSerif.ttf" )
    {
        var font = TMP_FontAsset.CreateFontAsset( FontFolder + dejaVu, 0, 90, 9, GlyphRenderMode.SDFAA, 1024, 1024 )!;
        font.name = name;
        return font;
    }

    public static TMP_Text Text( TMP_FontAsset font, string text )
    {
        var shown = new TMP_Text { font = font, text = text };
        shown.ForceMeshUpdate( false, false );
        return shown;
    }

    public static OptionsSliderEntry Slider( int index ) => (OptionsSliderEntry)POGConfig.Pages.Single( p => p.Name == "POG Fonts" ).Entries[index];

    public int Count( string line ) => Log.Split( '\n' ).Count( l => l.Contains( line ) );

    public void Dispose()
    {
        Console.SetOut( _console );
        Directory.Delete( Folder, true );
    }
}
