/*
 * Covers the edge cases the job tests rest on: which descriptors and loose fonts are rejected and
 * the reason logged for each, how a saved choice that is gone or an out-of-range slider index
 * falls back, and how font load failures, self-check misses and game fonts that never appear are
 * reported only once. Each test lays out files in a fresh TestGame, calls Start and, where needed,
 * Run, then asserts on exact log lines.
 */
using static ValneTra.Fonts.Tests.TestGame;

namespace ValneTra.Fonts.Tests;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void DescriptorsThatCannotBeUsedAreSkippedWithTheReason()
    {
        using var game = new TestGame();
        // An absolute path, JSON with a comment and a trailing comma, and a path relative to the
        // descriptor's folder are all accepted, and keep their install order among the options.
        game.FontMod( "a", Descriptor( "Absolute", Menu, FontFolder + "DejaVuSans.ttf" ) );
        game.FontMod( "b", "{ // hand-edited\n \"name\": \"Commented\", \"target\": \"" + Menu + "\", \"font\": \"" + FontFolder + "DejaVuSans.ttf\", }" );
        // FontMod returns the descriptor's path, so the font file is copied beside it for the
        // relative path to resolve.
        File.Copy( FontFolder + "DejaVuSans.ttf", Path.Combine( Path.GetDirectoryName( game.FontMod( "c", Descriptor( "Relative", Menu, "sans.ttf" ) ) )!, "sans.ttf" ) );
        // A format number above the supported one is rejected with a request to update.
        var newer = game.FontMod( "d", "{ \"format\": 2, \"name\": \"Newer\", \"target\": \"" + Menu + "\", \"font\": \"" + FontFolder + "DejaVuSans.ttf\" }" );
        var missing = game.FontMod( "e", "{ \"name\": \"Missing\", \"target\": \"" + Menu + "\" }" );
        // A name that is a number counts the same as a missing field.
        var number = game.FontMod( "f", "{ \"name\": 5, \"target\": \"" + Menu + "\", \"font\": \"" + FontFolder + "DejaVuSans.ttf\" }" );
        var nowhere = game.FontMod( "g", Descriptor( "Nowhere", Menu, "nowhere.ttf" ) );
        // Truncated JSON is skipped; only the prefix of the log line is asserted because the
        // parser's message follows it.
        var broken = game.FontMod( "h", "{ \"name\": " );

        game.Start();

        Assert.Contains( "Menu font (PasseroOne-Regular SDF): Vanilla, Absolute, Commented, Relative; default Absolute", game.Log );
        Assert.Contains( $"skipped {newer}: written for a newer POG Fonts (format 2); update POG Fonts", game.Log );
        Assert.Contains( $"skipped {missing}: \"name\", \"font\" and \"target\" are required", game.Log );
        Assert.Contains( $"skipped {number}: \"name\", \"font\" and \"target\" are required", game.Log );
        // The missing file's path is resolved against the descriptor's own folder.
        Assert.Contains( $"skipped {nowhere}: font file {Path.Combine( Path.GetDirectoryName( nowhere )!, "nowhere.ttf" )} not found", game.Log );
        Assert.Contains( $"skipped {broken}: ", game.Log );
    }

    [Fact]
    public void LooseFontsAreOptionsOfTheirFoldersGameFont()
    {
        using var game = new TestGame();
        game.FontMod( "clash", Descriptor( "Clash", Menu, FontFolder + "DejaVuSans.ttf" ) );
        // Upper.TTF counts as a font although its extension is upper case, while readme.txt in the
        // same folder is not listed.
        game.LooseFont( Menu, "Upper.TTF" );
        // Clash.ttf takes the name of an installed font mod and is skipped, and loose fonts come
        // after font mods, so Upper follows Clash.
        var clash = game.LooseFont( Menu, "Clash.ttf" );
        // A loose font may not be named Vanilla, and with its only option gone Lonely SDF is not
        // listed at all.
        var vanilla = game.LooseFont( "Lonely SDF", "Vanilla.ttf" );
        File.WriteAllText( Path.Combine( game.UserFonts, Menu, "readme.txt" ), "not a font" );
        // A folder holding a pogfont.json is read as a font mod, so Own targets Rounded and no
        // game font named Own is listed.
        var own = Path.Combine( game.UserFonts, "Own" );
        game.LooseFont( "Own", "own.ttf" );
        File.WriteAllText( Path.Combine( own, "pogfont.json" ), Descriptor( "Own", Rounded, "own.ttf" ) );

        game.Start();

        Assert.Contains( "Menu font (PasseroOne-Regular SDF): Vanilla, Clash, Upper; default Clash", game.Log );
        Assert.Contains( "Rounded Mplus 1c Bold SDF (Rounded Mplus 1c Bold SDF): Vanilla, Own; default Own", game.Log );
        Assert.Contains( $"skipped {clash}: a font named \"Clash\" is already installed for {Menu}", game.Log );
        Assert.Contains( $"skipped {vanilla}: a font named \"Vanilla\" is already installed for Lonely SDF", game.Log );
        Assert.DoesNotContain( "Lonely SDF (Lonely SDF)", game.Log );
        Assert.DoesNotContain( "Own (Own)", game.Log );
    }

    [Fact]
    public void ASavedFontThatIsNotInstalledIsWarnedAboutAndTheDefaultUsed()
    {
        using var game = new TestGame();
        game.FontMod( "Sans", Descriptor( "DejaVu Sans", Menu, FontFolder + "DejaVuSans.ttf" ) );
        Directory.CreateDirectory( Path.GetDirectoryName( game.Preferences )! );
        // A saved choice that is no longer installed falls back to the default with a warning, not
        // to Vanilla.
        File.WriteAllText( game.Preferences, "[POG_Fonts]\nPasseroOne_Regular_SDF = \"Gone\"\n" );
        var menu = GameFont( Menu );

        var mod = game.Start();
        game.Run( mod, 0.1f );

        Assert.Contains( "[Warning] Menu font: saved font \"Gone\" is not installed, using DejaVu Sans", game.Log );
        Assert.Equal( "DejaVu Sans (POG Fonts)", menu.fallbackFontAssetTable![0].name );
    }

    [Fact]
    public void ASliderIndexOutOfRangeIsClamped()
    {
        using var game = new TestGame();
        game.FontMod( "Sans", Descriptor( "DejaVu Sans", Menu, FontFolder + "DejaVuSans.ttf" ) );
        game.FontMod( "SansMono", Descriptor( "DejaVu Sans Mono", Menu, FontFolder + "DejaVuSansMono.ttf" ) );
        game.Start();

        // 99 clamps to the last option, 2, and -1 clamps to Vanilla at 0.
        Slider( 0 ).Index = 99;
        Assert.Equal( 2, Slider( 0 ).Index );
        Slider( 0 ).Index = -1;
        Assert.Equal( 0, Slider( 0 ).Index );
    }

    [Fact]
    public void AFontFileThatCannotBeLoadedIsLoggedOnceAndNeverTriedAgain()
    {
        using var game = new TestGame();
        var broken = Path.Combine( game.UserFonts, Menu, "Broken.ttf" );
        Directory.CreateDirectory( Path.GetDirectoryName( broken )! );
        // A .ttf holding plain text cannot be loaded; after a scene load and five more seconds of
        // updates the error still appears only once and nothing is applied.
        File.WriteAllText( broken, "not a font" );
        var menu = GameFont( Menu );

        var mod = game.Start();
        game.Run( mod, 0.1f );
        mod.OnSceneWasLoaded( 1, "Town" );
        game.Run( mod, 5 );

        Assert.Equal( 1, game.Count( $"[Error] Broken: TextMeshPro could not load {broken}. Is it a valid TTF/OTF font?" ) );
        Assert.Null( menu.fallbackFontAssetTable );
    }

    [Fact]
    public void TheSelfCheckNamesEachSampleLetterNotDrawnFromTheChosenFont()
    {
        using var game = new TestGame();
        // With sample "aש", a is drawn by the Menu game font itself and ש by no font, and the
        // warning lists each letter Serif did not draw with what drew it.
        game.FontMod( "Serif", Descriptor( "Serif", Menu, FontFolder + "DejaVuSerif.ttf", "aש" ) );
        GameFont( Menu );

        var mod = game.Start();
        game.Run( mod, 0.1f );

        Assert.Contains( $"[Warning] Serif: check failed for {Menu}: a→{Menu} ש→none", game.Log );
    }

    [Fact]
    public void AGameFontThatNeverLoadsIsWarnedAboutOnceAfterAMinute()
    {
        using var game = new TestGame();
        game.FontMod( "Sans", Descriptor( "DejaVu Sans", "Nowhere SDF", FontFolder + "DejaVuSans.ttf" ) );
        const string warning = "[Warning] no game font named \"Nowhere SDF\" has loaded yet.";

        var mod = game.Start();
        // 59 seconds stay silent, and by 69 the warning has been logged exactly once.
        game.Run( mod, 59 );
        Assert.Equal( 0, game.Count( warning ) );
        game.Run( mod, 10 );
        Assert.Equal( 1, game.Count( warning ) );
    }
}
