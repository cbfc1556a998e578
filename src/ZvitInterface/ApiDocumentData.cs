using System;
using System.Collections.Generic;

namespace ZvitInterface
{
    /// <summary>
    /// Data of a document received through the API: its parties.
    /// </summary>
    [Serializable]
    public class ApiDocumentData
    {
        public List<Actor> Actors { get; set; } = new List<Actor>();
    }
}
