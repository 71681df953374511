using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Il2CppInterop.Runtime;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;

namespace ValneTra.Fonts;

// Gives each target font the fonts chosen for it: add-on fonts as fallbacks for letters it lacks,
// or a replacement font that draws ahead of the target's own letters.
internal sealed class FallbackPatcher
{
    public const string OwnSuffix = " (POG Fonts)";
    private const string ReplaceSample = "AaGgZz09";

    private readonly MelonLogger.Instance _log;
    private readonly Dictionary<string, TMP_FontAsset> _assets = new();
    private readonly HashSet<string> _failedFiles = new();
    private readonly Dictionary<string, TMP_FontAsset> _originalCopies = new();
    private readonly Dictionary<string, TargetState> _states = new();
    // Called with the name of each game font seen loaded.
    public Action<string> GameFontSeen;
    /// <summary>
    /// Keyed by font name, so a font that changes several times within a second logs only its last
    /// state.
    /// </summary>
    private readonly Dictionary<string, (string text, float at)> _pendingLog = new();
    private const float LogSettleSeconds = 1f;

    // Writes the held messages once they have settled.
    public void FlushLog()
    {
        if (_pendingLog.Count == 0) return;
        // Copied to a list because entries are removed while iterating.
        foreach (var key in _pendingLog.Keys.ToList())
        {
            var (text, at) = _pendingLog[key];
            // Unscaled time, so a paused or slowed game still flushes.
            if (UnityEngine.Time.unscaledTime - at < LogSettleSeconds) continue;
            _log.Msg(text);
            _pendingLog.Remove(key);
        }
    }

    public FallbackPatcher(MelonLogger.Instance log) => _log = log;

    // Returns true if any requested font source is still missing.
    public bool Apply(List<FontSlot> slots, Func<FontSlot, string> selected)
    {
        var all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
        var loaded = new Dictionary<string, TMP_FontAsset>();
        foreach (var a in all)
        {
            if (a == null) continue;
            var name = a.name;
            // Never adopt our own clones of other fonts as game fonts.
            if (name.EndsWith(OwnSuffix)) continue;
            // Keep one asset per name.
            if (!loaded.ContainsKey(name)) loaded[name] = a;
        }

        foreach (var name in loaded.Keys) GameFontSeen?.Invoke(name);

        var anyMissing = false;
        var anyApplied = false;
        var done = new List<(FontSlot, FontOption, TMP_FontAsset, TMP_FontAsset, List<TMP_FontAsset>)>();
        foreach (var slot in slots)
        {
            // A selection that is no longer offered falls back to the original font.
            var option = slot.Find(selected(slot)) ?? FontOption.VanillaOption;

            if (!loaded.TryGetValue(slot.Target, out var target))
            {
                // Only a non-original choice counts as missing; the original needs nothing done.
                if (option.Kind != OptionKind.Vanilla)
                {
                    anyMissing = true;
                    WarnMissing(slot, slot.Target);
                }
                continue;
            }

            var own = new List<TMP_FontAsset>();
            foreach (var choice in slot.AddOns)
            {
                var asset = AssetFor(choice, target);
                if (asset != null) own.Add(asset);
            }

            // The add-on fonts come first in the fallbacks; a replacement goes before them.
            var head = new List<TMP_FontAsset>(own);
            var replaced = false;
            TMP_FontAsset replacement = null;
            if (option.Kind == OptionKind.Replace)
            {
                if (option.Choice != null)
                    replacement = AssetFor(option.Choice, target);
                else if (loaded.TryGetValue(option.GameFont, out var game))
                    replacement = OwnLettersOf(game, target);
                else
                {
                    anyMissing = true;
                    WarnMissing(slot, option.GameFont);
                }
                if (replacement != null)
                {
                    // Final order is replacement, own-file copy, add-ons, then original fallbacks.
                    // For example, add-ons A and B give [replacement, copy, A, B, ...].
                    head.Clear();
                    head.Add(replacement);
                    // Keep laying out what the replacement lacks in the target's own shape.
                    var shape = OriginalCopy(target);
                    if (shape != null) head.Add(shape);
                    head.AddRange(own);
                    replaced = true;
                }
            }

            var state = StateFor(target);
            // Own letters are emptied only while a replacement is in effect; any other choice
            // restores them.
            var lettersChanged = SetOwnLetters(target, state, on: !replaced);
            var fallbacksChanged = SetFallbacks(target, state, head);
            // Both calls return false when nothing changed, so an unchanged slot is neither logged
            // nor refreshed.
            if (lettersChanged || fallbacksChanged)
            {
                anyApplied = true;
                var what = replaced ? "drawn in " + option.Name[9..]
                    : own.Count > 0 ? "original, with letters from " + string.Join(", ", slot.AddOns.Select(c => c.Name))
                    : "original";
                // Held back until it has settled; see FlushLog.
                _pendingLog[target.name] = ($"{target.name}: {what}", UnityEngine.Time.unscaledTime);
                // A slot whose replacement could not be built is checked as original.
                done.Add((slot, replaced ? option : FontOption.VanillaOption, target, replacement, own));
            }
        }

        if (anyApplied)
        {
            // Runs before SelfCheck so lookups go through the new fallback order rather than stale
            // remembered entries.
            ForgetRememberedLetters(all);
            foreach (var (slot, option, target, chosen, addOns) in done)
                SelfCheck(slot, option, target, chosen, addOns);
            RefreshTexts();
        }
        return anyMissing;
    }

    // Notes once per slot, after two minutes of play, that a game font has not loaded yet.
    private void WarnMissing(FontSlot slot, string name)
    {
        // The 120-second wait keeps ordinary loading from being reported. WarnedMissing is never
        // reset here, so each slot warns at most once.
        if (slot.WarnedMissing || UnityEngine.Time.unscaledTime < 120f) return;
        slot.WarnedMissing = true;
        _log.Msg($"{slot.Label}: waiting for the game font \"{name}\" to load (some load only in levels)");
    }

    // A font's prior configuration: its original fallback table, remembered once per font instance.
    private TargetState StateFor(TMP_FontAsset target)
    {
        // The same name on a different native object means the font was reloaded, and its
        // fallbacks are read afresh. The snapshot is taken before this class changes that
        // instance, so it holds the game's own list.
        if (_states.TryGetValue(target.name, out var s) && s.Instance == target.Pointer) return s;
        s = new TargetState { Instance = target.Pointer, OriginalFallbacks = new List<TMP_FontAsset>() };
        var prior = target.fallbackFontAssetTable;
        // A null table is the same as no fallbacks.
        if (prior != null)
            for (var i = 0; i < prior.Count; i++) s.OriginalFallbacks.Add(prior[i]);
        _states[target.name] = s;
        return s;
    }

    // Swaps the target's own characters between their original set (on) and an empty one with
    // static population (off), so that a replacement font draws ahead of the target's own letters.
    private static bool SetOwnLetters(TMP_FontAsset target, TargetState state, bool on)
    {
        var chars = target.characterTable;
        if (on)
        {
            // Null means the own letters are already in place, so nothing changes.
            if (state.OwnCharacters == null) return false;
            chars.Clear();
            foreach (var c in state.OwnCharacters) chars.Add(c);
            target.atlasPopulationMode = state.OwnMode;
            state.OwnCharacters = null;
        }
        else
        {
            // Already emptied; the first snapshot is kept so the real letters are never
            // overwritten by an empty set.
            if (state.OwnCharacters != null) return false;
            state.OwnCharacters = new List<TMP_Character>();
            for (var i = 0; i < chars.Count; i++) state.OwnCharacters.Add(chars[i]);
            state.OwnMode = target.atlasPopulationMode;
            chars.Clear();
            // Static population keeps the emptied table from being refilled from the font's source
            // file.
            target.atlasPopulationMode = Il2CppTMPro.AtlasPopulationMode.Static;
        }
        // Rebuilds the lookup tables from the changed character table.
        target.ReadFontAssetDefinition();
        return true;
    }

    // Rebuilds the target's fallback list as the chosen fonts first, then its original fallbacks.
    // The list is replaced, not extended, so repeated runs do not stack.
    private static bool SetFallbacks(TMP_FontAsset target, TargetState state, List<TMP_FontAsset> head)
    {
        var desired = new List<TMP_FontAsset>(head);
        foreach (var original in state.OriginalFallbacks)
            if (!desired.Any(d => d == original)) desired.Add(original); // never lose what the game set

        var table = target.fallbackFontAssetTable;
        if (table == null)
        {
            // A missing table with nothing to add stays null.
            if (desired.Count == 0) return false;
            table = new Il2CppSystem.Collections.Generic.List<TMP_FontAsset>();
            target.fallbackFontAssetTable = table;
        }

        // Order-sensitive compare; any difference rewrites the whole table.
        var same = table.Count == desired.Count;
        for (var i = 0; same && i < desired.Count; i++) same = table[i] == desired[i];
        if (same) return false;

        table.Clear();
        foreach (var f in desired) table.Add(f);
        return true;
    }

    private TMP_FontAsset AssetFor(FontChoice choice, TMP_FontAsset target)
    {
        // Cached per target because each asset copies that target's sampling settings.
        var key = $"{choice.Name}|{target.name}";
        // A destroyed cached asset compares equal to null and is rebuilt.
        if (_assets.TryGetValue(key, out var cached) && cached != null) return cached;
        // A file that failed once is never tried again in this session.
        if (_failedFiles.Contains(choice.FontFile)) return null;

        // Sampled at the target's point size, with its padding, render mode and atlas size.
        var pointSize = Mathf.RoundToInt(target.faceInfo.pointSize);
        TMP_FontAsset asset = null;
        try {
            asset = TMP_FontAsset.CreateFontAsset(choice.FontFile, 0, pointSize, target.atlasPadding,
                target.atlasRenderMode, target.atlasWidth, target.atlasHeight);
        } catch (Exception e) {
            // The native loader can throw instead of returning null when the file is not usable.
            _log.Error($"{choice.Name}: {e.Message}");
        }
        // After an exception this logs a second error and marks the file failed too.
        if (asset == null)
        {
            _failedFiles.Add(choice.FontFile);
            _log.Error($"{choice.Name}: TextMeshPro could not load {choice.FontFile}. "
                       + "Is it a valid TTF/OTF font?");
            return null;
        }
        Keep(asset, choice.Name + OwnSuffix);
        MelonDebug.Msg($"[POG Fonts] {choice.Name}: loaded for {target.name} (sampling {pointSize}, padding "
                  + $"{target.atlasPadding}, {target.atlasRenderMode}, atlas "
                  + $"{target.atlasWidth}x{target.atlasHeight})");

        _assets[key] = asset;
        return asset;
    }

    // A game font's own letters for another target: built from its font file when it has one,
    // otherwise a clone of its fixed atlas with its original characters.
    private TMP_FontAsset OwnLettersOf(TMP_FontAsset game, TMP_FontAsset target)
    {
        var key = $"game:{game.name}|{target.name}";
        if (_assets.TryGetValue(key, out var cached) && cached != null) return cached;

        TMP_FontAsset own = null;
        string how;
        var source = game.sourceFontFile;
        try
        {
            if (source != null)
            {
                own = TMP_FontAsset.CreateFontAsset(source, Mathf.RoundToInt(target.faceInfo.pointSize),
                    target.atlasPadding, target.atlasRenderMode, target.atlasWidth, target.atlasHeight,
                    AtlasPopulationMode.Dynamic, true);
                how = "from its font file";
            }
            else
            {
                own = UnityEngine.Object.Instantiate(game);
                // Not shared with the source's fallbacks.
                own.fallbackFontAssetTable = new Il2CppSystem.Collections.Generic.List<TMP_FontAsset>();
                // When the source is itself a replaced target its table was emptied, so the
                // letters saved before emptying are copied back.
                if (_states.TryGetValue(game.name, out var st) && st.Instance == game.Pointer
                    && st.OwnCharacters != null)
                {
                    // The letters the source had before its own characters were emptied.
                    var chars = own.characterTable;
                    chars.Clear();
                    foreach (var c in st.OwnCharacters) chars.Add(c);
                }
                own.ReadFontAssetDefinition();
                how = "as a clone of its fixed atlas";
            }
        }
        catch (Exception e)
        {
            _log.Warning($"{game.name}: could not copy its letters for {target.name} ({e.Message})");
            return null;
        }
        if (own == null) return null;

        Keep(own, GameFonts.Display(game.name) + " for " + GameFonts.Display(target.name) + OwnSuffix);
        MelonDebug.Msg($"[POG Fonts] {game.name}: letters copied for {target.name} {how}");
        _assets[key] = own;
        return own;
    }

    // A copy of the target built from its own font file, for laying out what a replacement lacks.
    // Needs sourceFontFile; without it there is no copy.
    private TMP_FontAsset OriginalCopy(TMP_FontAsset target)
    {
        // Null results are cached too, so a font without a source file, or whose build failed, is
        // not retried.
        if (_originalCopies.TryGetValue(target.name, out var cached)) return cached;
        TMP_FontAsset copy = null;
        var source = target.sourceFontFile;
        if (source != null)
        {
            try
            {
                copy = TMP_FontAsset.CreateFontAsset(source, Mathf.RoundToInt(target.faceInfo.pointSize),
                    target.atlasPadding, target.atlasRenderMode, target.atlasWidth, target.atlasHeight,
                    AtlasPopulationMode.Dynamic, true);
            }
            catch (Exception e)
            {
                _log.Warning($"{target.name}: no copy of its own font ({e.Message})");
            }
        }
        if (copy != null) Keep(copy, GameFonts.Display(target.name) + " original" + OwnSuffix);
        _originalCopies[target.name] = copy;
        return copy;
    }

    private static void Keep(TMP_FontAsset asset, string name)
    {
        // The suffix added by callers makes Apply skip this asset when collecting game fonts.
        asset.name = name;
        // Keeps assets referenced only through fallback tables from being freed by unused-asset
        // cleanup.
        asset.hideFlags = HideFlags.DontUnloadUnusedAsset;
        if (asset.material != null) asset.material.hideFlags = HideFlags.DontUnloadUnusedAsset;
        var textures = asset.atlasTextures;
        if (textures != null)
            foreach (var t in textures)
                if (t != null) t.hideFlags = HideFlags.DontUnloadUnusedAsset;
    }

    // Fonts that still hold characters taken from other fonts (remembered from fallbacks) have
    // their definition re-read so those are dropped.
    private void ForgetRememberedLetters(IEnumerable<TMP_FontAsset> loaded)
    {
        var fonts = 0;
        var forgotten = 0;
        var left = 0;
        foreach (var a in loaded)
        {
            if (a == null) continue;
            var n = CountRemembered(a);
            if (n == 0) continue;
            a.ReadFontAssetDefinition();
            fonts++;
            forgotten += n;
            // Counted again after the re-read; anything still remembered is reported as a warning.
            left += CountRemembered(a);
        }
        if (left > 0)
            _log.Warning($"forgot {forgotten} letters remembered from fallbacks in {fonts} fonts, but {left} are still remembered");
        else if (fonts > 0)
            MelonDebug.Msg($"[POG Fonts] forgot {forgotten} letters remembered from fallbacks in {fonts} fonts");
    }

    private static int CountRemembered(TMP_FontAsset font)
    {
        var table = font.characterLookupTable;
        if (table == null) return 0;
        var n = 0;
        foreach (var ch in table.Values)
            if (ch != null && ch.textAsset != null && ch.textAsset != font) n++;
        return n;
    }

    // Looks a few letters up through TMP's own font and fallback chain and logs which font each
    // one lands on.
    private void SelfCheck(FontSlot slot, FontOption option, TMP_FontAsset target, TMP_FontAsset chosen, List<TMP_FontAsset> addOns)
    {
        // Add-ons without a Sample contribute no letters to check.
        var added = string.Concat(slot.AddOns.Select(c => c.Sample ?? ""));
        _originalCopies.TryGetValue(target.name, out var original);
        var bad = new StringBuilder();
        void Check(string letters, Func<TMP_Asset, bool> ok)
        {
            var alternative = false;
            foreach (var ch in letters)
            {
                // true includes the fallback chain in the lookup.
                var character = TMP_FontAssetUtilities.GetCharacterFromFontAsset(ch, target, true,
                    FontStyles.Normal, FontWeight.Regular, ref alternative);
                var asset = character?.textAsset;
                if (!ok(asset)) bad.Append(ch).Append('→').Append(asset != null ? asset.name : "none").Append(' ');
            }
        }
        bool AddOn(TMP_Asset a) => a != null && addOns.Any(x => x == a);
        if (option.Kind == OptionKind.Replace)
        {
            // Sample letters must come from the replacement itself, not from the shape copy.
            Check(ReplaceSample, a => a != null && a == chosen);
            // An added letter may also land on the shape copy.
            Check(added, a => a != null && (a == chosen || a == original || AddOn(a)));
        }
        else
        {
            // Without a replacement the sample letters must stay on the target's own characters.
            Check(ReplaceSample, a => a != null && a == target);
            Check(added, AddOn);
        }
        if (bad.Length == 0)
            MelonDebug.Msg($"[POG Fonts] {target.name}: check OK ({option.Name})");
        else
            _log.Warning($"{target.name}: check failed for {option.Name}: {bad.ToString().Trim()}");
    }

    private void RefreshTexts()
    {
        // Regenerating live texts makes the change show right away instead of at the next text change.
        var texts = Resources.FindObjectsOfTypeAll<TMP_Text>();
        var refreshed = 0;
        foreach (var text in texts)
        {
            if (text == null || !text.isActiveAndEnabled) continue;
            try
            {
                // The second argument forces reparsing, so characters are looked up again through
                // the new fallbacks.
                text.ForceMeshUpdate(false, true);
                refreshed++;
            }
            catch
            {
                // inactive or mid-destruction texts can throw; they redraw when they come back
            }
        }
        if (refreshed > 0)
            MelonDebug.Msg($"[POG Fonts] refreshed {refreshed} text objects");
    }
}
