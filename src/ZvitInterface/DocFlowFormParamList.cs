using System;
using System.Collections.Generic;

namespace ZvitInterface
{
    /// <summary>
    /// Document-flow parameters of an organisation.
    /// </summary>
    [Serializable]
    public class DocFlowFormParamList : List<DocFlowFormParam>
    {
    }
}
