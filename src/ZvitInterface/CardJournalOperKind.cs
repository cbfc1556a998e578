namespace ZvitInterface
{
    /// <summary>
    /// Kind of an operation of the card journal (its OPERTYPE).
    /// </summary>
    public enum CardJournalOperKind
    {
        DFP_Send = 0,
        Ejm_Imp = 1,
        Ejs_Exp = 2,
        Ejs_Imp = 3
    }
}
