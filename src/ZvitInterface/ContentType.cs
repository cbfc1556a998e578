namespace ZvitInterface
{
    /// <summary>
    /// Content of a file of the portable format import (from its name).
    /// </summary>
    public enum ContentType
    {
        EDueDate = 0,
        ERegData = 1,
        EWarrantNoDocs = 2,
        /// <summary>Documents with their headers, as the portable export writes them (a name without TYPE).</summary>
        EDocs = 3
    }
}
