using System;

namespace ZvitInterface.Adm
{
    /// <summary>
    /// A setting of a subsystem for a user and organisation.
    /// </summary>
    [Serializable]
    public class SubSystemSettings
    {
        public long SubSystemId { get; set; }
        public SettingsType SettingsType { get; set; }
        public object SettingsValue { get; set; }
    }
}
