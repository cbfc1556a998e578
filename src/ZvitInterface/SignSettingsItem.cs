using System;

namespace ZvitInterface
{
    /// <summary>
    /// A sign set of the user settings: its name and whether automatic processing may visa or sign by it.
    /// </summary>
    [Serializable]
    public class SignSettingsItem
    {
        public string Name { get; set; }
        public bool AutoVisa { get; set; }
        public bool AutoSign { get; set; }
    }
}
