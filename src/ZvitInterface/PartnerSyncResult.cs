namespace ZvitInterface
{
    /// <summary>
    /// Result of synchronising partner data with the reference book.
    /// </summary>
    public enum PartnerSyncResult
    {
        Ok = 0,
        CentralRefBookUpdated = 1,
        ConnectionError = 2,
        DataReceived = 3,
        Error = 4,
        Synced = 5,
        SynchronizationLocalOrgDataWithEDR = 6
    }
}
