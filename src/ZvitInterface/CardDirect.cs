namespace ZvitInterface
{
    /// <summary>
    /// Direction of a card.
    /// </summary>
    public enum CardDirect
    {
        CD_Inbound = 0
    }
}
