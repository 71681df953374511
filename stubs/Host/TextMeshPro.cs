// Stand-in for TextMeshPro as the game ships it (Il2CppTMPro): dynamic font assets made from TTF/OTF
// files, read with SixLabors.Fonts; their fallback tables and character lookup; and text objects that
// look their letters up and keep, for the host to show, the font that draws each. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using SixLabors.Fonts;
using SixLabors.Fonts.Unicode;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace Il2CppTMPro
{
    public sealed class TMP_FontAsset : UnityEngine.Object
    {
        private readonly Font _file;
        /// <summary>The characters taken from this asset's own font file.</summary>
        private readonly List<TMP_Character> _characterTable = new();

        private TMP_FontAsset( Font file ) => _file = file;

        public FaceInfo faceInfo { get; private set; }
        public int atlasPadding { get; private set; }
        public GlyphRenderMode atlasRenderMode { get; private set; }
        public int atlasWidth { get; private set; }
        public int atlasHeight { get; private set; }
        public Material material { get; } = new();
        public Texture2D[] atlasTextures { get; } = { new() };

        /// <summary>Fonts asked, in order, for the characters this one lacks; null until set.</summary>
        public Il2CppSystem.Collections.Generic.List<TMP_FontAsset>? fallbackFontAssetTable { get; set; }

        /// <summary>Characters looked up so far, this asset's own and those found in its fallbacks.</summary>
        public Dictionary<uint, TMP_Character> characterLookupTable { get; } = new();

        /// <summary>A dynamic font asset for the font file, or null when the file is not a loadable TTF/OTF.</summary>
        public static TMP_FontAsset? CreateFontAsset( string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding,
            GlyphRenderMode renderMode, int atlasWidth, int atlasHeight )
        {
            Font file;
            try
            {
                file = new FontCollection().Add( fontFilePath ).CreateFont( samplingPointSize );
            }
            catch ( Exception )
            {
                return null;
            }
            return new TMP_FontAsset( file )
            {
                faceInfo = new FaceInfo { pointSize = samplingPointSize },
                atlasPadding = atlasPadding,
                atlasRenderMode = renderMode,
                atlasWidth = atlasWidth,
                atlasHeight = atlasHeight,
            };
        }

        /// <summary>Rebuilds the lookup table from this asset's own characters, dropping those of other fonts.</summary>
        public void ReadFontAssetDefinition()
        {
            characterLookupTable.Clear();
            foreach ( var character in _characterTable )
                characterLookupTable[character.unicode] = character;
        }

        /// <summary>The character from this asset's font file, added to its own characters; null when the file has no glyph for it.</summary>
        internal TMP_Character? AddCharacterFromFile( uint unicode )
        {
            if ( !_file.TryGetGlyphs( new CodePoint( unicode ), out var glyphs ) || glyphs.Count == 0
                 || glyphs[0].GlyphMetrics.GlyphType == GlyphType.Fallback )
                return null;
            var character = new TMP_Character { unicode = unicode, textAsset = this };
            _characterTable.Add( character );
            characterLookupTable[unicode] = character;
            return character;
        }
    }

    public sealed class TMP_Character
    {
        public uint unicode;
        /// <summary>The font asset the character comes from.</summary>
        public TMP_FontAsset textAsset = null!;
    }

    public enum FontStyles
    {
        Normal,
    }

    public enum FontWeight
    {
        Regular = 400,
    }

    public static class TMP_FontAssetUtilities
    {
        /// <summary>
        /// The font's own character; else, with fallbacks, that of the first fallback (depth first, each
        /// font once) that has it, remembered in the font's lookup table; null when none has it.
        /// </summary>
        public static TMP_Character? GetCharacterFromFontAsset( uint unicode, TMP_FontAsset sourceFontAsset, bool includeFallbacks,
            FontStyles fontStyle, FontWeight fontWeight, ref bool isAlternativeTypeface )
        {
            isAlternativeTypeface = false;
            var found = Find( unicode, sourceFontAsset, includeFallbacks, new HashSet<TMP_FontAsset> { sourceFontAsset } );
            if ( found != null )
                sourceFontAsset.characterLookupTable[unicode] = found;
            return found;
        }

        private static TMP_Character? Find( uint unicode, TMP_FontAsset font, bool includeFallbacks, HashSet<TMP_FontAsset> seen )
        {
            if ( font.characterLookupTable.TryGetValue( unicode, out var character ) || ( character = font.AddCharacterFromFile( unicode ) ) != null )
                return character;
            if ( !includeFallbacks || font.fallbackFontAssetTable == null )
                return null;
            foreach ( var fallback in font.fallbackFontAssetTable )
                if ( fallback != null && seen.Add( fallback ) && ( character = Find( unicode, fallback, true, seen ) ) != null )
                    return character;
            return null;
        }
    }

    public class TMP_Text : UnityEngine.Object
    {
        public string text { get; set; } = "";
        public TMP_FontAsset? font { get; set; }
        public bool isActiveAndEnabled { get; set; } = true;

        /// <summary>The font that draws each character of the text, null where no font has it, as of the last mesh update.</summary>
        public TMP_FontAsset?[] drawnBy { get; private set; } = Array.Empty<TMP_FontAsset?>();

        /// <summary>Looks every character of the text up, with fallbacks.</summary>
        public void ForceMeshUpdate( bool ignoreActiveState, bool forceTextReparsing )
        {
            var isAlternative = false;
            drawnBy = text.Select( c => font == null ? null
                : TMP_FontAssetUtilities.GetCharacterFromFontAsset( c, font, true, FontStyles.Normal, FontWeight.Regular, ref isAlternative )?.textAsset ).ToArray();
        }
    }
}
