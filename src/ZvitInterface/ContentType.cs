namespace ZvitInterface
{
    /// <summary>
    /// Content of a file of the portable format import (from its name).
    /// </summary>
    public enum ContentType
    {
        EDueDate = 0,
        ERegData = 1,
        EWarrantNoDocs = 2
    }
}
