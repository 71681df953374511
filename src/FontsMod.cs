/*
 * Drives the mod's lifecycle. At start-up it builds the font slots from the mods folder and the
 * user folder, then binds each slot to a saved setting and, if available, to a config page.
 * Fallbacks are applied on the next update, on every scene load and after any setting change.
 * While the patcher reports a chosen font whose game font has not loaded yet, it retries every two
 * seconds of unscaled time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo( typeof( ValneTra.Fonts.FontsMod ), "POG Fonts", ValneTra.Fonts.FontsMod.VERSION, "fontsmith" )]

namespace ValneTra.Fonts;

/// <summary>
/// Finds the installed fonts, lets the player choose one per game font, and adds the choice to that
/// game font as a fallback, retrying until the game font has loaded.
/// </summary>
public class FontsMod : MelonMod
{
    public const string VERSION = "1.1.0";

    private const string UserFolderName = "POGFonts";
    private const float RetryInterval = 2f;

    private List<FontSlot> _slots = new();
    private FontSettings? _settings;
    private FallbackPatcher? _patcher;

    private bool _applyRequested;
    private bool _pending;
    private float _nextTry;

    public override void OnInitializeMelon()
    {
        _patcher = new FallbackPatcher( LoggerInstance );

        var userFolder = Path.Combine( MelonLoader.Utils.MelonEnvironment.UserDataDirectory, UserFolderName );
        // A failure here is ignored, because Build only searches folders that exist.
        try { Directory.CreateDirectory( userFolder ); }
        catch { }

        _slots = FontCatalog.Build( MelonLoader.Utils.MelonEnvironment.ModsDirectory, userFolder,
            msg => LoggerInstance.Msg( msg ), msg => LoggerInstance.Warning( msg ) );

        // With no slots, _settings stays null, and Apply returns before it is ever used.
        if ( _slots.Count == 0 )
        {
            LoggerInstance.Msg( $"no fonts installed. Install a font mod, or put a font into {userFolder}{Path.DirectorySeparatorChar}<game font name>{Path.DirectorySeparatorChar}" );
            return;
        }

        foreach ( var slot in _slots )
            LoggerInstance.Msg( $"{slot.Label} ({slot.Target}): {string.Join( ", ", slot.OptionNames() )}; default {slot.DefaultName}" );

        _settings = new FontSettings();
        try
        {
            // Only the three exception types filtered below are caught, so any other failure still
            // propagates.
            ConfigPage.Register( _slots, _settings.Selected, (slot, name) => _settings.Select( slot, name ) );
        }
        catch ( Exception e ) when ( e is FileNotFoundException or TypeLoadException or MissingMethodException )
        {
            LoggerInstance.Msg( "POG Config not installed: choose fonts in UserData/MelonPreferences.cfg [POG_Fonts]" );
        }

        foreach ( var slot in _slots )
        {
            // Until a slot is bound, Selected returns its DefaultName instead of the saved value.
            _settings.Bind( slot );
            if ( _settings.StoredIsUnknown( slot, out var stored ) )
                LoggerInstance.Warning( $"{slot.Label}: saved font \"{stored}\" is not installed, using {slot.DefaultName}" );
        }
        _settings.Changed += () => { _applyRequested = true; };
        // Requests the first apply for the next OnUpdate.
        _applyRequested = true;
    }

    public override void OnSceneWasLoaded( int buildIndex, string sceneName ) => Apply();

    public override void OnUpdate()
    {
        // The game loads its fonts later, and again when scenes are made, so apply again until they
        // are all there.
        if ( _applyRequested || ( _pending && Time.unscaledTime >= _nextTry ) )
            Apply();
    }

    private void Apply()
    {
        _applyRequested = false;
        // A pending result is retried two seconds after this attempt, and each scene load restarts
        // that wait.
        _nextTry = Time.unscaledTime + RetryInterval;

        if ( _slots.Count == 0 )
        {
            _pending = false;
            return;
        }
        _pending = _patcher!.Apply( _slots, _settings!.Selected );
    }

}
