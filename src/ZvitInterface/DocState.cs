namespace ZvitInterface
{
    /// <summary>
    /// Check state of an open document (ZDocumentImplData.FDocState).
    /// </summary>
    public static class DocState
    {
        public const byte NotChecked = 0;
        public const byte Checked = 1;
    }
}
