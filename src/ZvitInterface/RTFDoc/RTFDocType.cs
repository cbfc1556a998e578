namespace ZvitInterface.RTFDoc
{
    /// <summary>
    /// Special-document kinds of RTF documents the code names by their role.
    /// </summary>
    public static class RTFDocType
    {
        /// <summary>A closing primary document.</summary>
        public const SDoc EndingDoc = SDoc._10140_Первинний_Закриваючий_Документ;
    }
}
