namespace ZvitInterface
{
    /// <summary>
    /// Kinds of tax invoices an operation covers.
    /// </summary>
    [System.Flags]
    public enum NaklOpt
    {
        EXCISE = 1,
        EXPDOD2 = 2,
        EXPPN = 4,
        INVENTORY = 8,
        JUR = 16,
        NAKL = 32,
        NONJUR = 64,
        PN = 128,
        REFILL_REQUEST = 256,
        RTFDoc = 512,
        UPDATE = 1024
    }
}
