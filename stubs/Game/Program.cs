// Stand-in game: plays the host's part so that the mod can be started and used.
// - MelonLoader's part: sets the game folder (the argument), finds the mod's class through the mod
//   assembly's MelonInfo, creates it and calls OnInitializeMelon, OnSceneWasLoaded and OnUpdate.
// - The game's part: two scenes, each bringing one of the game's TextMeshPro fonts (made from DejaVu
//   fonts that lack Hebrew letters) and a text in it; the second comes some seconds after the first.
// - The config menu's part: prints the registered pages and every text with the font that draws each
//   run of its letters, then moves a slider for each line "<slider number> <option number>" read.
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppTMPro;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using ValneTra.Config;

const string FontFolder = "/usr/share/fonts/truetype/dejavu/";
const float FrameTime = 0.1f;

Console.OutputEncoding = System.Text.Encoding.UTF8;
MelonEnvironment.GameRootDirectory = Path.GetFullPath( args.Length > 0 ? args[0] : "." );
// The game has been running for over a minute when the mod starts.
Time.unscaledTime = 61f;

var info = Assembly.Load( "FontsMod" ).GetCustomAttribute<MelonInfoAttribute>()!;
Console.WriteLine( $"loading {info.Name} {info.Version} by {info.Author}" );
var mod = (MelonMod)Activator.CreateInstance( info.SystemType )!;
mod.OnInitializeMelon();

var texts = new List<TMP_Text>();
LoadScene( 0, "Title", "PasseroOne-Regular SDF", "DejaVuSerif.ttf" );
RunFrames( 30 );
LoadScene( 1, "Town", "Rounded Mplus 1c Bold SDF", "DejaVuSerif-Bold.ttf" );
RunFrames( 5 );
Show();

while ( Console.ReadLine() is { Length: > 0 } line )
{
    var numbers = line.Split( ' ', StringSplitOptions.RemoveEmptyEntries );
    if ( numbers.Length != 2 || !int.TryParse( numbers[0], out var slider ) || !int.TryParse( numbers[1], out var option ) )
    {
        Console.WriteLine( "type <slider number> <option number>, or an empty line to quit" );
        continue;
    }
    try
    {
        MoveSlider( slider, option );
    }
    catch ( FileNotFoundException )
    {
        Console.WriteLine( "the config menu is not installed" );
    }
    RunFrames( 3 );
    Show();
}

void LoadScene( int buildIndex, string scene, string fontName, string fontFile )
{
    var font = TMP_FontAsset.CreateFontAsset( FontFolder + fontFile, 0, 90, 9, GlyphRenderMode.SDFAA, 1024, 1024 )!;
    font.name = fontName;
    var text = new TMP_Text { name = scene + " text", font = font, text = "Hello שלום" };
    text.ForceMeshUpdate( false, false );
    texts.Add( text );
    Console.WriteLine( $"scene {scene} loaded" );
    mod.OnSceneWasLoaded( buildIndex, scene );
}

void RunFrames( int count )
{
    for ( var i = 0; i < count; i++ )
    {
        Time.unscaledTime += FrameTime;
        mod.OnUpdate();
    }
}

void Show()
{
    Console.WriteLine( "== config menu" );
    try
    {
        ShowPages();
    }
    catch ( FileNotFoundException )
    {
        Console.WriteLine( "  (config menu not installed)" );
    }
    Console.WriteLine( "== texts" );
    foreach ( var text in texts )
    {
        Console.WriteLine( $"  {text.name} ({text.font!.name}):" );
        var start = 0;
        for ( var i = 1; i <= text.text.Length; i++ )
        {
            if ( i < text.text.Length && text.drawnBy[i] == text.drawnBy[start] )
                continue;
            Console.WriteLine( $"    \"{text.text[start..i]}\" from {text.drawnBy[start]?.name ?? "none"}" );
            start = i;
        }
    }
}

// The config menu's types are used only in these two methods, so the game runs without its DLL.
[MethodImpl( MethodImplOptions.NoInlining )]
static void ShowPages()
{
    var number = 0;
    foreach ( var page in POGConfig.Pages )
    {
        Console.WriteLine( $"  {page.Name} {page.Info.Version} by {page.Info.Author}: {page.Info.Description}" );
        foreach ( var slider in page.Entries.OfType<OptionsSliderEntry>() )
        {
            var options = slider.Options.Select( ( name, i ) => $"{i} {name}" );
            Console.WriteLine( $"  slider {++number}, {slider.Label}: {slider.Options[slider.Index]}  (options: {string.Join( ", ", options )})" );
        }
    }
}

[MethodImpl( MethodImplOptions.NoInlining )]
static void MoveSlider( int number, int option )
{
    var sliders = POGConfig.Pages.SelectMany( p => p.Entries.OfType<OptionsSliderEntry>() ).ToList();
    if ( number < 1 || number > sliders.Count )
    {
        Console.WriteLine( $"no slider {number}" );
        return;
    }
    sliders[number - 1].Index = option;
    Console.WriteLine( $"moved {sliders[number - 1].Label} to option {option}" );
}
