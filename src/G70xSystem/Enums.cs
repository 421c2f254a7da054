/*
 * Enumerations for the product variants, the tank status codes and the tank identifiers used in
 * this namespace; the TankException codes run from 100 to 114 rather than starting at 0.
 */
namespace G70xSystem
{
    public enum Product
    {
        UNKNOWN = 0,
        SOUL = 1,
        G709 = 2,
        G708 = 3,
        G709BTP7 = 4,
    }

    public enum TankException
    {
        None = 100,
        SHT = 101,
        OPN = 102,
        BCE = 103,
        STA = 104,
        NTO = 105,
        NBO = 106,
        NCA = 107,
        CHK = 108,
        OUT = 109,
        DIS = 110,
        INI = 111,
        BID = 112,
        NA = 113,
        UNK = 114,
    }

    public enum TankID
    {
        Fresh_1 = 0,
        Grey_1 = 1,
        Black_1 = 2,
        Fresh_2 = 3,
        Grey_2 = 4,
        Black_2 = 5,
        Grey_3 = 6,
        LPG = 7,
    }
}
