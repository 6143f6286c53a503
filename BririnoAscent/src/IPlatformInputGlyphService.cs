/*
 * Pairs a Steam bridge with a platform service that map a digital action ID to the absolute path
 * of its glyph image, using the Try pattern.
 */
namespace Bririno.Ascent
{
    public interface ISteamInputGlyphBridge
    {
        bool TryGetDigitalActionGlyph(string actionId, out string absoluteImagePath);
    }

    public interface IPlatformInputGlyphService
    {
        bool TryGetDigitalActionGlyph(string actionId, out string absoluteImagePath);
    }
}
