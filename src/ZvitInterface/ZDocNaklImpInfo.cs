using System;

namespace ZvitInterface
{
    /// <summary>
    /// Tax-invoice details handed to an import of a document XML; null when the document is not an invoice.
    /// </summary>
    [Serializable]
    public class ZDocNaklImpInfo
    {
    }
}
