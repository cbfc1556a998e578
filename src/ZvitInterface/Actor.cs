using System;

namespace ZvitInterface
{
    /// <summary>
    /// A party of a document received through the API.
    /// </summary>
    [Serializable]
    public class Actor
    {
    }
}
