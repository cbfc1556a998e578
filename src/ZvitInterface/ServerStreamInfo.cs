using System;

namespace ZvitInterface
{
    /// <summary>
    /// A temporary file the server made for an export; read and delete it through IProgress by its id.
    /// </summary>
    [Serializable]
    public class ServerStreamInfo
    {
        public Guid StreamID { get; set; }
    }
}
