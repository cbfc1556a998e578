using System;

namespace ZvitShared.Mechanics
{
    /// <summary>
    /// Содержит информацию об одной точке маршрута документа.
    /// </summary>
    [Serializable]
    public class DocHrefRouteRecord
    {
        /// <summary>
        /// Код организации
        /// </summary>
        public string Edrpou { get; set; }
        /// <summary>
        /// Код обособленного подразделения
        /// </summary>
        public string Dept { get; set; }
        /// <summary>
        /// Наименование организации
        /// </summary>
        public string Name { get; set; }
		/// <summary>
		/// ИНН
		/// </summary>
		public string Inn { get; set; }
        /// <summary>
        /// Сторона в маршруте документа
        /// </summary>
        public int Position { get; set; }
    }
}
