using System;

namespace ZvitShared.Mechanics
{
    /// <summary>
    /// Описывает вложение к документу (имя файла и контент).
    /// </summary>
    [Serializable]
    public class DocHrefDocAppendix
    {
        /// <summary>
        /// Имя файла вложения.
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// Определяет, что файл является печатным представлением документа (визуализацией).
        /// </summary>
        public bool IsDocVisual { get; set; }
        /// <summary>
        /// Признак CAdES.
        /// </summary>
        public bool IsCades { get; set; }

        /// <summary>
        /// Содержимое файла вложения.
        /// </summary>
        public byte[] Value { get; set; }
    }
}
