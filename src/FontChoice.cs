namespace ValneTra.Fonts;

/// <summary>One installed font that can be added to a game font.</summary>
internal sealed class FontChoice
{
    public string Name = null!;
    public string FontFile = null!;
    public string? Sample;
    /// <summary>
    /// Created on first use. Failed stops further attempts.
    /// </summary>
    public Il2CppTMPro.TMP_FontAsset? Asset;
    public bool Failed;
}
