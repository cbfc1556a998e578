using System;

namespace ZvitInterface
{
    /// <summary>
    /// A received message file: its name, the folder it lies in and the way it came.
    /// Two files are equal when name, folder and method are.
    /// </summary>
    [Serializable]
    public class ZMailFile
    {
        public ZMailFile()
        {
        }

        public ZMailFile(ZMailFile other)
        {
            Name = other.Name;
            Folder = other.Folder;
            Method = other.Method;
            NotDecrypted = other.NotDecrypted;
        }

        public string Name { get; set; }
        public string Folder { get; set; }
        public RcvMethod Method { get; set; }
        /// <summary>The file was stored earlier because it could not be decrypted then.</summary>
        public bool NotDecrypted { get; set; }

        public override bool Equals(object obj)
        {
            return obj is ZMailFile other && string.Equals(Name, other.Name) && string.Equals(Folder, other.Folder) && Method == other.Method;
        }

        public override int GetHashCode()
        {
            return (Name ?? string.Empty).GetHashCode() ^ (Folder ?? string.Empty).GetHashCode() ^ Method.GetHashCode();
        }
    }
}
