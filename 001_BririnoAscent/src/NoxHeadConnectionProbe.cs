namespace Bririno.Ascent
{
    /// <summary>
    /// Empty holder type with no members.
    /// </summary>
    internal static class NoxHeadConnectionProbe
    {
    }
}
