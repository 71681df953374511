using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using Il2Cpp = Il2CppTMPro;

namespace ValneTra.Fonts;

/// <summary>
/// Splices the chosen fonts into each target game font as fallbacks, like Fallback Fonts: the engine
/// borrows any character the target font does not have, from the fonts listed after it. Vanilla text
/// keeps its own look because nothing is swapped out. Undone by removing the fonts.
/// </summary>
internal sealed class FallbackPatcher
{
    private readonly MelonLogger.Instance _log;
    /// <summary>
    /// Set on the first call that finds any font asset loaded, so the game font list is logged only
    /// once.
    /// </summary>
    private bool _listedGameFonts;

    public FallbackPatcher( MelonLogger.Instance log ) => _log = log;

    /// <summary>
    /// Makes every slot show its chosen font, creating fonts not loaded yet. True when a slot has a font
    /// chosen but its target game font has not loaded yet, so the caller retries.
    /// </summary>
    public bool Apply( List<FontSlot> slots, Func<FontSlot, string> selected )
    {
        var loaded = Resources.FindObjectsOfTypeAll<Il2Cpp.TMP_FontAsset>();
        // Waits for at least one loaded font, since an empty list would tell the player nothing.
        if ( !_listedGameFonts && loaded.Length > 0 )
        {
            _listedGameFonts = true;
            var names = loaded.Where( f => f != null ).Select( f => f.name ).Distinct().OrderBy( n => n );
            _log.Msg( "game fonts (folder names for your own fonts): " + string.Join( ", ", names ) );
        }

        var pending = false;
        var changed = false;
        var applied = new List<(FontSlot Slot, FontChoice Choice, Il2Cpp.TMP_FontAsset Target)>();

        foreach ( var slot in slots )
        {
            // Matched by exact asset name. If several loaded fonts share the name, the first one
            // is used.
            var target = loaded.FirstOrDefault( f => f != null && f.name == slot.Target );
            var choice = slot.Find( selected( slot ) );
            if ( target == null )
            {
                // A slot left on vanilla whose target has not loaded needs nothing, so it does not
                // keep the retries going.
                if ( choice != null )
                {
                    pending = true;
                    // Given once per slot, and only after a minute of unscaled time, because game
                    // fonts can load late.
                    if ( !slot.WarnedMissing && Time.unscaledTime > 60f )
                    {
                        slot.WarnedMissing = true;
                        _log.Warning( $"no game font named \"{slot.Target}\" has loaded yet. If that is your own folder, check its name against the list above." );
                    }
                }
                continue;
            }

            // Each choice is created at most once: a created asset is reused and a failed one is
            // not tried again.
            if ( choice != null && choice.Asset == null && !choice.Failed )
                choice.Asset = Create( choice, target );

            // A failed choice ends up as null, which removes our entry so the target shows
            // vanilla.
            var wanted = choice != null && !choice.Failed ? choice.Asset : null;
            // Unchanged slots are skipped, so repeated calls neither log nor refresh.
            if ( !SetFallback( target, slot, wanted ) )
                continue;

            changed = true;
            _log.Msg( wanted != null ? $"{target.name}: using {choice!.Name}" : $"{target.name}: vanilla" );
            // Vanilla is recorded with a null choice, so the self check tests that no installed
            // font is used.
            applied.Add( (slot, wanted != null ? choice : null, target) );
        }

        if ( changed )
        {
            // Letters borrowed from the old fallbacks must be cleared before the check and the
            // refresh, or both would still see the old font.
            ForgetRememberedLetters( loaded );
            foreach ( var (slot, choice, target) in applied )
                SelfCheck( slot, choice, target );
            RefreshTexts();
        }
        return pending;
    }

    /// <summary>
    /// Creates a runtime font asset from the font file, with the target's size and atlas settings, so
    /// the new characters match the game font.
    /// </summary>
    private Il2Cpp.TMP_FontAsset Create( FontChoice choice, Il2Cpp.TMP_FontAsset target )
    {
        // The target's point size rounded to whole points, e.g. 36.6 becomes 37.
        var point = Mathf.RoundToInt( target.faceInfo.pointSize );
        Il2Cpp.TMP_FontAsset? made = null;
        try
        {
            made = Il2Cpp.TMP_FontAsset.CreateFontAsset( choice.FontFile, 0, point, target.atlasPadding,
                target.atlasRenderMode, target.atlasWidth, target.atlasHeight );
        }
        catch ( Exception e ) { _log.Error( $"{choice.Name}: {e.Message}" ); }

        // Both an exception and a null result mark the choice failed, so it is never created
        // again.
        if ( made == null )
        {
            choice.Failed = true;
            _log.Error( $"{choice.Name}: TextMeshPro could not load {choice.FontFile}. Is it a valid TTF/OTF font?" );
            return null!;
        }

        made.name = choice.Name + " (POG Fonts)";
        // Keeps the asset, its material and atlas textures from being dropped by Unity's
        // unused-asset unloading.
        made.hideFlags = HideFlags.DontUnloadUnusedAsset;
        if ( made.material != null )
            made.material.hideFlags = HideFlags.DontUnloadUnusedAsset;
        if ( made.atlasTextures != null )
            foreach ( var texture in made.atlasTextures )
                if ( texture != null )
                    texture.hideFlags = HideFlags.DontUnloadUnusedAsset;

        _log.Msg( $"{choice.Name}: loaded for {target.name} (sampling {point}, padding {target.atlasPadding}, " +
                  $"{target.atlasRenderMode}, atlas {target.atlasWidth}x{target.atlasHeight})" );
        return made;
    }

    /// <summary>
    /// Makes <paramref name="desired"/> the single POG Fonts entry in the target's fallback list, listed
    /// first so it is tried before any other fallback. Null removes our entry. False when nothing had to change.
    /// </summary>
    private static bool SetFallback( Il2Cpp.TMP_FontAsset target, FontSlot slot, Il2Cpp.TMP_FontAsset desired )
    {
        // An entry is ours when it is the created asset of any choice of this slot.
        bool IsOurs( Il2Cpp.TMP_FontAsset? p )
            => p != null && slot.Choices.Any( s => s.Asset != null && ( s.Asset == p ) );

        var list = target.fallbackFontAssetTable;
        if ( list == null )
        {
            // No list and nothing wanted: there is nothing to remove.
            if ( desired == null )
                return false;
            list = new Il2CppSystem.Collections.Generic.List<Il2Cpp.TMP_FontAsset>();
            target.fallbackFontAssetTable = list;
        }

        var existing = 0;
        for ( var i = 0; i < list.Count; i++ )
            if ( IsOurs( list[i] ) )
                existing++;
        // Already as wanted. For null that means none of ours; otherwise exactly one of ours,
        // first, and the desired one.
        if ( desired == null ? existing == 0 : existing == 1 && list.Count > 0 && list[0] == desired )
            return false;

        // Removed from the end so RemoveAt does not shift entries not yet visited.
        for ( var i = list.Count - 1; i >= 0; i-- )
            if ( IsOurs( list[i] ) )
                list.RemoveAt( i );

        if ( desired != null )
            list.Insert( 0, desired );

        return true;
    }

    /// <summary>
    /// Clears every character the loaded fonts remember from other fonts, by rereading their definition,
    /// so the changed fallbacks are looked up again. Fonts with nothing remembered are left alone.
    /// </summary>
    private void ForgetRememberedLetters( IEnumerable<Il2Cpp.TMP_FontAsset> loaded )
    {
        var changed = 0;
        var cleared = 0;
        var still = 0;

        foreach ( var font in loaded )
        {
            if ( font == null )
                continue;

            var before = CountRemembered( font );
            // Fonts with nothing borrowed are not reread.
            if ( before == 0 )
                continue;

            // Rereading rebuilds the lookup table from the font's own characters, dropping
            // borrowed ones.
            font.ReadFontAssetDefinition();

            changed++;
            cleared += before;
            // Borrowed characters left after rereading. E.g. 12 before and 0 after logs "forgot 12
            // letters" with no "still" note.
            still += CountRemembered( font );
        }

        if ( changed > 0 )
            _log.Msg( $"forgot {cleared} letters remembered from fallbacks in {changed} fonts" +
                      ( still > 0 ? $" ({still} still remembered)" : "" ) );
    }

    /// <summary>Characters in the font's lookup table that were found in another font asset.</summary>
    private static int CountRemembered( Il2Cpp.TMP_FontAsset font )
    {
        var lookup = font.characterLookupTable;
        if ( lookup == null )
            return 0;

        var count = 0;
        foreach ( var character in lookup.Values )
            if ( character != null && character.textAsset != null && character.textAsset != font )
                count++;
        return count;
    }

    /// <summary>Reports whether a font's drawn text actually uses what was installed.</summary>
    private void SelfCheck( FontSlot slot, FontChoice? choice, Il2Cpp.TMP_FontAsset target )
    {
        // A font's own sample is best; otherwise any installed font's sample for this game font is used.
        var sample = choice?.Sample ?? slot.Choices.Select( c => c.Sample ).FirstOrDefault( x => !string.IsNullOrEmpty( x ) );
        // Fonts without a descriptor have no sample, so with no sample in this slot nothing is
        // checked.
        if ( string.IsNullOrEmpty( sample ) )
            return;
        var name = choice?.Name ?? "vanilla";

        var wrong = new StringBuilder();
        var isAlternative = false;
        foreach ( var c in sample )
        {
            // The character's text asset is the font it was taken from.
            var character = Il2Cpp.TMP_FontAssetUtilities.GetCharacterFromFontAsset( c, target, true,
                Il2Cpp.FontStyles.Normal, Il2Cpp.FontWeight.Regular, ref isAlternative );
            var from = character?.textAsset;
            // With a choice, every sample character must come from its asset. For vanilla, it must
            // come from no asset of this slot, and a character not found counts as vanilla.
            var wanted = choice != null ? ( from != null && from == choice.Asset ) : ( from == null || !slot.Choices.Any( x => x.Asset != null && x.Asset == from ) );
            if ( !wanted )
                wrong.Append( c ).Append( '→' ).Append( from != null ? from.name : "none" ).Append( ' ' );
        }

        if ( wrong.Length == 0 )
            _log.Msg( choice != null ? $"{name}: check OK, {sample} drawn from this font" : $"{target.name} vanilla: check OK, none of {sample} from POG Fonts" );
        else
            _log.Warning( $"{name}: check failed for {target.name}: {wrong.ToString().Trim()}" );
    }

    /// <summary>
    /// Redraws active texts so the new fallbacks show at once.
    /// </summary>
    private void RefreshTexts()
    {
        var updated = 0;
        foreach ( var text in Resources.FindObjectsOfTypeAll<Il2Cpp.TMP_Text>() )
        {
            if ( text == null || !text.isActiveAndEnabled )
                continue;
            // A text that throws is skipped so the rest are still refreshed.
            try
            {
                // The second argument forces the text to be parsed again, so its characters are
                // looked up against the new fallbacks.
                text.ForceMeshUpdate( false, true );
                updated++;
            }
            catch { }
        }
        if ( updated > 0 )
            _log.Msg( $"refreshed {updated} text objects" );
    }
}
