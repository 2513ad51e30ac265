/*
 * Declares an armor weight category and the eight race powers, one per race; the comments pair
 * each power with its race.
 */
namespace OriginalRaces
{
    internal enum ArmorCategory
    {
        None,
        Light,
        Medium,
        Heavy,
    }

    public enum PowerKind
    {
        GlacierSkin,    // Frostborn
        CinderBurst,    // Ashkin
        Bogveil,        // Mirewalkers
        Beastcall,      // Wildwood
        RuneSight,      // Runeblood
        Hearthsong,     // Hearthfolk
        DeepDelve,      // Dwegir
        BerserkirRage,  // Berserkir
    }
}
