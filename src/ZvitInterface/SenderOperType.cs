namespace ZvitInterface
{
    /// <summary>
    /// Status operation of a sender or consignee.
    /// </summary>
    public enum SenderOperType
    {
        Status_Accepted = 0,
        Status_Consignee_Accepted = 1,
        Status_Consignee_Rejected = 2,
        Status_Received = 3,
        Status_Reject_Decrypt = 4,
        Status_Reject_FileCheck = 5,
        Status_Rejected = 6
    }
}
