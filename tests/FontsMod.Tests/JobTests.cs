/*
 * Each test builds a throwaway TestGame, installs font mods or loose fonts into it, starts the mod
 * and then drives it through updates, scene loads and slider moves, checking the log and each game
 * font's fallback table. Game fonts are created with GameFont either before or after Start, so
 * fonts that load late are covered too. The using declaration disposes the game at the end of
 * every test.
 */
using ValneTra.Config;
using static ValneTra.Fonts.Tests.TestGame;

namespace ValneTra.Fonts.Tests;

/// <summary>One test a job, through the mod as the loader starts it.</summary>
public class JobTests
{
    /// <summary>
    /// Shared Menu descriptor whose sample text is Hebrew, so later checks can see which font draws
    /// letters the game font itself lacks.
    /// </summary>
    private static readonly string Sans = Descriptor( "DejaVu Sans", Menu, FontFolder + "DejaVuSans.ttf", "שלום" );

    [Fact]
    public void StartFindsFontModsAndLooseFontsAndLogsEachGameFont()
    {
        using var game = new TestGame();
        game.FontMod( "Sans", Sans );
        game.LooseFont( Rounded, "Bold.ttf", "DejaVuSans-Bold.ttf" );

        game.Start();

        // Options are logged in slider order with Vanilla first, and the default is the first
        // installed font, not Vanilla.
        Assert.Contains( "Menu font (PasseroOne-Regular SDF): Vanilla, DejaVu Sans; default DejaVu Sans", game.Log );
        // A loose font is named after its file without extension, here Bold from Bold.ttf, and
        // targets the game font its folder is named after.
        Assert.Contains( "Rounded Mplus 1c Bold SDF (Rounded Mplus 1c Bold SDF): Vanilla, Bold; default Bold", game.Log );
    }

    [Fact]
    public void StartWithNothingInstalledSaysWhereToPutAFontAndAppliesNothing()
    {
        using var game = new TestGame();
        var menu = GameFont( Menu );

        var mod = game.Start();
        mod.OnSceneWasLoaded( 0, "Title" );
        // Three seconds of updates and a scene load still apply nothing, and no config page is
        // registered when there is nothing to choose.
        game.Run( mod, 3 );

        Assert.Contains( $"no fonts installed. Install a font mod, or put a font into {game.UserFonts}/<game font name>/", game.Log );
        Assert.Null( menu.fallbackFontAssetTable );
        Assert.Empty( POGConfig.Pages );
    }

    [Fact]
    public void ApplyPutsTheChosenFontFirstAndVanillaTakesItOutAgain()
    {
        using var game = new TestGame();
        game.FontMod( "Sans", Sans );
        game.LooseFont( Rounded, "Bold.ttf", "DejaVuSans-Bold.ttf" );
        var menu = GameFont( Menu );
        var gameFallback = GameFont( "Game fallback", "DejaVuSerif-Bold.ttf" );
        // The game's own fallback must stay behind the added font at index 1 and survive the
        // switch back to Vanilla.
        menu.fallbackFontAssetTable = new() { gameFallback };
        var text = Text( menu, "Hi שלום" );

        var mod = game.Start();
        game.Run( mod, 0.1f );

        var sans = menu.fallbackFontAssetTable[0];
        Assert.Equal( "DejaVu Sans (POG Fonts)", sans.name );
        Assert.Same( gameFallback, menu.fallbackFontAssetTable[1] );
        // drawnBy[3..] skips "Hi " so that only the Hebrew letters are checked, and each must come
        // from the added font.
        Assert.All( text.drawnBy[3..], font => Assert.Same( sans, font ) );

        // Rounded appears only after Start, and 2.1 more seconds of updates give the mod time to
        // find it and apply Bold.
        var rounded = GameFont( Rounded, "DejaVuSerif-Bold.ttf" );
        game.Run( mod, 2.1f );
        Assert.Equal( "Bold (POG Fonts)", rounded.fallbackFontAssetTable![0].name );

        // Index 0 is Vanilla, so the table goes back to exactly its original list and the Hebrew
        // letters are no longer drawn.
        Slider( 0 ).Index = 0;
        game.Run( mod, 0.1f );
        Assert.Equal( new[] { gameFallback }, menu.fallbackFontAssetTable );
        Assert.All( text.drawnBy[3..], Assert.Null );
    }

    [Fact]
    public void AChoiceIsSavedAtOnceAndChosenAgainOnTheNextStart()
    {
        using var game = new TestGame();
        game.FontMod( "Sans", Sans );
        game.Start();

        // Moving the slider writes the preferences file at once, keyed by the game font name with
        // dash and space turned to underscores: PasseroOne-Regular SDF becomes
        // PasseroOne_Regular_SDF.
        Slider( 0 ).Index = 0;
        Assert.Contains( "PasseroOne_Regular_SDF = \"Vanilla\"", File.ReadAllText( game.Preferences ) );

        var menu = GameFont( Menu );
        // A second Start reads the saved Vanilla back, so the slider stays at 0 and nothing is
        // added.
        var mod = game.Start();
        game.Run( mod, 0.1f );
        Assert.Equal( 0, Slider( 0 ).Index );
        Assert.Null( menu.fallbackFontAssetTable );
    }

    [Fact]
    public void TheConfigPageHasOneSliderPerGameFontAndAMoveAppliesOnTheNextUpdate()
    {
        using var game = new TestGame();
        game.FontMod( "Sans", Sans );
        game.FontMod( "SansMono", Descriptor( "DejaVu Sans Mono", Menu, FontFolder + "DejaVuSansMono.ttf" ) );
        game.LooseFont( Rounded, "Bold.ttf", "DejaVuSans-Bold.ttf" );
        var menu = GameFont( Menu );
        var mod = game.Start();
        game.Run( mod, 0.1f );

        var page = POGConfig.Pages.Single();
        Assert.Equal( new[] { "Menu font", Rounded }, page.Entries.Select( e => e.Label ) );
        // Options follow install order after Vanilla, and index 1 is the default, the first font
        // mod.
        Assert.Equal( new[] { "Vanilla", "DejaVu Sans", "DejaVu Sans Mono" }, Slider( 0 ).Options );
        Assert.Equal( 1, Slider( 0 ).Index );

        // Setting the index only records the choice; the table changes on the next OnUpdate, where
        // DejaVu Sans Mono replaces DejaVu Sans instead of stacking on it.
        Slider( 0 ).Index = 2;
        Assert.Equal( "DejaVu Sans (POG Fonts)", menu.fallbackFontAssetTable![0].name );
        mod.OnUpdate();
        Assert.Equal( "DejaVu Sans Mono (POG Fonts)", Assert.Single( menu.fallbackFontAssetTable ).name );
    }

    [Fact]
    public void ASceneLoadAppliesAtOnce()
    {
        using var game = new TestGame();
        game.FontMod( "Sans", Sans );
        var mod = game.Start();
        game.Run( mod, 0.1f );

        var menu = GameFont( Menu );
        // Menu loaded after the last run, and one update does not yet reach it, whereas a scene
        // load applies straight away.
        mod.OnUpdate();
        Assert.Null( menu.fallbackFontAssetTable );
        mod.OnSceneWasLoaded( 1, "Town" );
        Assert.Equal( "DejaVu Sans (POG Fonts)", menu.fallbackFontAssetTable![0].name );
    }
}
