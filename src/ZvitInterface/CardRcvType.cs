namespace ZvitInterface
{
    /// <summary>
    /// How a card was received.
    /// </summary>
    public enum CardRcvType
    {
        email = 0
    }
}
