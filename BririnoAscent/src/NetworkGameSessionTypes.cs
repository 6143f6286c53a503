/*
 * Byte-backed enums for party commands and the party defeat phase, with zero reserved for None in
 * both.
 */
namespace Bririno.Ascent
{
    public enum NetworkPartyCommandKind : byte
    {
        None = 0,
        Focus = 1,
        Rally = 2,
        Evade = 3
    }

    public enum NetworkPartyDefeatPhase : byte
    {
        None = 0,
        Waiting = 1,
        Recovered = 2,
        Expired = 3
    }
}
