using System;
using System.Collections.Generic;

namespace ZvitInterface.Adm
{
    /// <summary>
    /// The settings of a subsystem found for a user; IsAvailable: the user may use the subsystem (so an empty collection restricts nothing).
    /// </summary>
    [Serializable]
    public class SubSystemSettingsCollection : List<SubSystemSettings>
    {
        public bool IsAvailable { get; set; } = true;
    }
}
