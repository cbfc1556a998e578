using System;

namespace ZvitInterface
{
    /// <summary>
    /// A side of a document's route as it is stored and exchanged (as JSON) with the document.
    /// </summary>
    [Serializable]
    public class DocRoute
    {
        public int Position { get; set; }
        public string Edrpou { get; set; }
        public string Dept { get; set; }
        public string Name { get; set; }
        public string Inn { get; set; }
    }
}
