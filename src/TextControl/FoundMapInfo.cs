namespace ZvitShared.TextControl
{
    /// <summary>
    /// Класс для описания парных и одиночных маркеров таблиц и полей
    /// </summary>
    public class FoundMapInfo
    {
        public int MapInfoL;
        public int MapInfoR;
        public int MapInfoSingle;

        /// <summary>
        /// -1 marks a marker that was not found, for each of the three kinds.
        /// </summary>
        public FoundMapInfo()
        {
            MapInfoL = MapInfoR = MapInfoSingle = -1;
        }
    }
}
