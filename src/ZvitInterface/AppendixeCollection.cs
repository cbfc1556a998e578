using System;
using System.Collections.Generic;

namespace ZvitInterface
{
    /// <summary>
    /// The appendices of a document.
    /// </summary>
    [Serializable]
    public class AppendixeCollection : List<RtfAppendixe>
    {
    }
}
