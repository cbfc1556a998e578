namespace ZvitInterface
{
    /// <summary>
    /// Kind of a card operation.
    /// </summary>
    public enum CardOperType
    {
        Send_D = 0
    }
}
