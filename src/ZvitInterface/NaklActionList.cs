using System;
using System.Collections.Generic;

namespace ZvitInterface
{
    /// <summary>
    /// Actions done on tax invoices.
    /// </summary>
    [Serializable]
    public class NaklActionList : List<NaklAction>
    {
    }
}
