using System;
using System.Collections.Generic;

namespace ZvitInterface
{
    /// <summary>
    /// The errors of a document.
    /// </summary>
    [Serializable]
    public class DocErrorInfoList : List<ErorrInfoImpl>
    {
    }
}
