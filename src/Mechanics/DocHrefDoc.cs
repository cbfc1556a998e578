using System;
using System.Collections.Generic;
using System.Linq;
using ZvitInterface;

namespace ZvitShared.Mechanics
{
    /// <summary>
    /// Описывает документ (ID, обозначение, параметры и т.п.).
    /// </summary>
    [Serializable]
    public class DocHrefDoc
    {
        /// <summary>
        /// ID шаблона
        /// </summary>
        public string TmplId { get; set; }
        /// <summary>
        /// ЕДРПОУ владельца шаблона документа
        /// </summary>
        public string TmplOwnerEdrpou { get; set; }
        /// <summary>
        /// Название шаблона
        /// </summary>
        public string TmplName { get; set; }
        /// <summary>
        /// Код вида документа
        /// </summary>
        public string Charcode { get; set; }
        /// <summary>
        /// Код формы документа
        /// </summary>
        public long FormCode { get; set; }
        /// <summary>
        /// ЕДРПОУ получателя
        /// </summary>
        public string Edrpou { get; set; }
        /// <summary>
        /// Код обособленного подразделения получателя
        /// </summary>
        public string Dept { get; set; }
        /// <summary>
        /// Наименование получателя
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Код родительской организации
        /// </summary>
        public string PEdrpou { get; set; }
        /// <summary>
        /// Код родительского обособленного подразделения
        /// </summary>
        public string PDept { get; set; }
        /// <summary>
        /// Название родительской организации
        /// </summary>
        public string PName { get; set; }
        /// <summary>
        /// Наименование документа
        /// </summary>
        public string DocName { get; set; }
        /// <summary>
        /// Номер документа
        /// </summary>
        public string DocNum { get; set; }
        /// <summary>
        /// Дата документа
        /// </summary>
        public DateTime? DocDate { get; set; }
        /// <summary>
        /// Сумма документа
        /// </summary>
        public decimal? DocSum { get; set; }
        /// <summary>
        /// Email отправителя
        /// </summary>
        public string DocEmail { get; set; }
        /// <summary>
        /// Коментарий к документу
        /// </summary>
        public string DocComment { get; set; }
        /// <summary>
        /// Регистрационный номер документа
        /// </summary>
        public string DocOrderNum { get; set; }
        /// <summary>
        /// Identifier of the document itself, as opposed to OutId for the outgoing document and
        /// GrpId for its group.
        /// </summary>
        public string DocId { get; set; }
        /// <summary>
        /// ID исходящего документа
        /// </summary>
        public string OutId { get; set; }
        /// <summary>
        /// ID группы документов
        /// </summary>
        public string GrpId { get; set; }
        /// <summary>
        /// Признак, можно ли принять документ к бухгалтерскому учету
        /// </summary>
        public bool CanAcceptDoc { get; set; }
        /// <summary>
        /// Необходимо ли при приеме документа выполнить процедуру авторедакции
        /// </summary>
        public bool NeedAutoEdition { get; set; }
        /// <summary>
        /// Сторона подписи.
        /// </summary>
        public int SideSign { get; set; }
        /// <summary>
        /// Имя файла подписи.
        /// </summary>
        public string DocSignFileName { get; set; }
        /// <summary>
        /// Буфер подписи.
        /// </summary>
        public byte[] DocSignData { get; set; }
        /// <summary>
        /// Квитанция
        /// </summary>
        public byte[] DocKvt { get; set; }
        /// <summary>
        /// Текст квитанции.
        /// </summary>
        public string DocKvtText { get; set; }
        /// <summary>
        /// Статус квитанции.
        /// </summary>
        public DocSendStt? DocKvtStatus { get; set; }
        /// <summary>
        /// Вложения, содержимое.
        /// </summary>
        public IEnumerable<DocHrefDocAppendix> Appendixes { get; set; }
        /// <summary>
        /// Изображения подписей документа.
        /// </summary>
        public IList<SignImageInfo> Images { get; set; }
        /// <summary>
        /// Маршрут документа.
        /// </summary>
        public IList<DocHrefRouteRecord> DocRouteTable { get; set; }
        
        /// <summary>
        /// True when the document carries at least one route record. A null route table and an
        /// empty one both count as single-sided.
        /// </summary>
        public bool IsMultiside
        {
            get
            {
                // The property is read once into a local, so the null check and Any() see the same
                // list.
                IList<DocHrefRouteRecord> list = DocRouteTable;
                if (list == null) { return false; }
                return list.Any();
            }
        }
    }
}
