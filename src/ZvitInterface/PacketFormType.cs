namespace ZvitInterface
{
    /// <summary>
    /// Kind of a packet form (the PACKETTYPE of an export row).
    /// </summary>
    public enum PacketFormType
    {
        Packet = 0,
        ДПА = 1
    }
}
