/*
 * Names the modes the program can run in for interoperation, numbered 0 to 33 without gaps.
 */
namespace ZvitInterface
{
    /// <summary>
    /// Interoperation mode of the program.
    /// </summary>
    public enum PrgInteropMode
    {
        /// <summary>
        /// BankD is 0, the value of an unset field.
        /// </summary>
        BankD = 0,
        Caldavan = 1,
        CivilService = 2,
        DMS = 3,
        DPAControl = 4,
        DPS = 5,
        DstuOld = 6,
        FORM2009 = 7,
        FREDO_LLC = 8,
        Fredo = 9,
        Full = 10,
        Gis11 = 11,
        INTRAZET = 12,
        InVZMode = 13,
        InteropDynamicMode = 14,
        InteropModeBank = 15,
        InteropOK = 16,
        IsCOMLibrary = 17,
        Konekt = 18,
        Medoc = 19,
        Medok = 20,
        ModeFredo = 21,
        Nakpid = 22,
        /// <summary>
        /// Names that look alike still have distinct numbers (Medoc 19 and Medok 20; Fredo 9,
        /// FREDO_LLC 8 and ModeFredo 21; OneC 25 and Prog1C 26), so a test for one never matches
        /// another.
        /// </summary>
        NoMono = 23,
        NonConnect = 24,
        OneC = 25,
        Prog1C = 26,
        ReadOnly = 27,
        STANDALONE = 28,
        SmportMode = 29,
        TestTesers = 30,
        UNI = 31,
        Winaisdu = 32,
        old = 33
    }
}
