namespace ZvitInterface
{
    /// <summary>
    /// What to do on importing a duplicate document.
    /// </summary>
    public enum TypeImpDup
    {
        None = 0,
        NotImport = 1,
        Quiet = 2,
        ShowMsgWhenDocumentIsSame = 3,
        WhenDocumentIsCopy_Or_SameDocExists = 4
    }
}
