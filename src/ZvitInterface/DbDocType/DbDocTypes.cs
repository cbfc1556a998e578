namespace ZvitInterface.DbDocType
{
    /// <summary>
    /// Special-document kinds as the database names them.
    /// </summary>
    public static class DbDocTypes
    {
        /// <summary>A refusal document (it restores the status from its cancellation document).</summary>
        public const SDoc VidmovaVidPerevizki = SDoc.VidmovaVidPerevizki;
    }
}
