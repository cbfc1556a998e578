using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using ZvitInterface;
using System.Globalization;

namespace ZvitShared.Mechanics
{
    /// <summary>
    /// Status history of one document, kept as a list of operations under a "proto" root element in
    /// XML.
    /// </summary>
    public class DocHrefProto
    {
        public List<DocHrefProtoOp> Operations { get; set; }

        public DocHrefProto()
	    {
            Operations = new List<DocHrefProtoOp>();
	    }

        public DocHrefProto(IEnumerable<DocHrefProtoOp> operations)
        {
            // A null sequence gives an empty list, so Operations is never null after construction.
            Operations = operations?.ToList() ?? new List<DocHrefProtoOp>();
        }

        /// <summary>
        /// Сохранить данные в поток STREAM в формате XML.
        /// </summary>
        /// <param name="stm">STREAM</param>
        public void ToStream(Stream stm)
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", "yes"));

            // With Operations set to null, only the XML declaration is written and no root
            // element.
            if (this.Operations != null)
            {
                XmlElement protoEl = doc.CreateElement("proto");

                foreach (DocHrefProtoOp op in this.Operations)
                {
                    op.ToXml(doc, protoEl);
                }

                doc.AppendChild(protoEl);
            }

            doc.Save(stm);
        }

        /// <summary>
        /// Загрузить данные из STREAM.
        /// </summary>
        /// <param name="stm">STREAM</param>
        public void FromStream(Stream stm)
        {
            XmlDocument doc = new XmlDocument();

            doc.Load(stm);

            // Without a "proto" root the load leaves Operations unchanged; operations found are
            // appended to the existing list, not replacing it.
            XmlNode protoEl = doc.SelectSingleNode("proto");

            if (protoEl == null) return;

            XmlNodeList opsEl = protoEl.SelectNodes("operation");

            if (opsEl == null || opsEl.Count == 0) return;

            DocHrefProtoOp op;
            foreach(XmlNode opEl in opsEl)
            {
                op = DocHrefProtoOp.FromXml(opEl);
                if (op != null)
                    Operations.Add(op);
            }
        }


    }


    /// <summary>
    /// One status change of a document: when it happened, which status, and optional notes and
    /// title.
    /// </summary>
    public class DocHrefProtoOp
    {
        public DateTime OperDate { get; set; }

        /// <summary>
        /// Выполненная операция, основано на TTypeDocRouteInfServ из документа DMT - Статусы маршрута при передаче документов по ЭЦП (ATD AL3.1 0 2014-02-14) 
        /// USAGE TTypeDocRouteInfServ ::= ENUMERATED 
        /// DR_SENDSTT_COUNTER_SIGNED   (1), -- документ прошел контрольное подписание 
        /// DR_SENDSTT_SIGNED           (2), -- документ подписан получателем 
        /// DR_SENDSTT_SIGNED_WITH_ERROR (3), -- документ подписан получателем с ошибками 
        /// DR_SENDSTT_REJECTED         (4), -- документ отклонен или не удостоверен подпись 
        /// DR_SENDSTT_PROCESSED        (5), -- документ принят в работу 
        /// DR_SENDSTT_PROCESSED_ERR    (6) -- документ не принят в работу 
        /// </summary>
        public DocSendStt OperType { get; set; }

        public string Notes { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// Добавить в XML документа операцию
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="root"></param>
        public void ToXml(XmlDocument doc, XmlNode root)
        {
            XmlElement opEl = doc.CreateElement(@"operation");
            opEl.SetAttribute("operType", ((int)OperType).ToString());
            // Invariant date format with literal separators; FromXml parses exactly this pattern,
            // so the two must change together.
            opEl.SetAttribute("operDate", OperDate.ToString(@"dd\.MM\.yyyy HH\:mm\:ss"));

            if (!string.IsNullOrEmpty(Notes))
            {
                opEl.SetAttribute("notes", Notes);
            }

            if (!string.IsNullOrEmpty(Title))
            {
                opEl.SetAttribute("title", Title);
            }

            root.AppendChild(opEl);
        }

        /// <summary>
        /// Получить операцию по заданному XML
        /// </summary>
        /// <param name="opNode"></param>
        /// <returns></returns>
        public static DocHrefProtoOp FromXml(XmlNode opNode)
        {
            DocHrefProtoOp result = new DocHrefProtoOp();

            XmlNode tmpNode = opNode?.Attributes?.GetNamedItem("operType");
            if (tmpNode?.Value != null)
            {
                // Int32.Parse throws on a non-numeric operType; a number outside the enum is kept
                // as is.
                result.OperType = (DocSendStt)Int32.Parse(tmpNode.Value);
            }
            else
            {
                result.OperType = DocSendStt.Undefined; // недокументированое значение для понимания ошибки
            }

            tmpNode = opNode?.Attributes?.GetNamedItem("operDate");
            DateTime operDate;
            if (DateTime.TryParseExact(tmpNode?.Value, @"dd\.MM\.yyyy HH\:mm\:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out operDate))
            {
                // The parsed time is marked as UTC without shifting, so the stored wall-clock
                // value is read back as UTC.
                result.OperDate = new DateTime(operDate.Ticks, DateTimeKind.Utc);
            }
            else
            {
                // A missing or malformed date becomes DateTime.MinValue rather than failing the
                // whole load.
                result.OperDate = DateTime.MinValue;
            }

            tmpNode = opNode?.Attributes?.GetNamedItem("notes");
            result.Notes = tmpNode?.Value;

            tmpNode = opNode?.Attributes?.GetNamedItem("title");
            result.Title = tmpNode?.Value;

            return result;
        }
    }
}
