namespace ZvitShared.TextControl
{
    /// <summary>
    /// Класс заполнения интервала выделеной области таблицей
    /// </summary>
    public struct RegionSelection
    {
        /// <summary>
        /// Начало подстроки индекса
        /// </summary>
        public int Start;
        /// <summary>
        /// Конец подстроки индекса
        /// </summary>
        public int End;
        /// <summary>
        /// Начало следующей подстроки индекса
        /// </summary>
        public int NextStart;

        /// <summary>
        /// Конструктор для маркеров способных иметь следующую подстроку
        /// </summary>
        public RegionSelection(int Start, int End, int NextStart)
        {
            // NextStart is kept for markers that can be followed by another substring.
            this.Start = Start;
            this.End = End;
            this.NextStart = NextStart;
        }

        /// <summary>
        /// Конструктор для маркеров не способных иметь следующую подстроку
        /// </summary>
        public RegionSelection(int Start, int End)
        {
            this.Start = Start;
            this.End = End;
            // -1 means there is no next substring.
            this.NextStart = -1;
        }
    }
}
