/*
 * Declares an enum with four named choices: Mbs, Utf8, Shitfjis, Latin1.
 */
namespace ZenreNia
{
    public enum CharRecode
    {
        Mbs,
        Utf8,
        Shitfjis,
        Latin1
    }
}
