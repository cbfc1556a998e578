using System;
using System.Collections.Generic;
using DMF.Document;
using DMF.Document.Data;

namespace ZvitInterface.RTFDoc
{
    /// <summary>
    /// A side (party) of a multi-sided document's route, as its route table TAB9000 lists them by position.
    /// A value type: a side not found is the default (Index 0, no codes).
    /// </summary>
    [Serializable]
    public struct DocRouteSide
    {
        public const string RouteTableName = "TAB9000";

        /// <summary>Position of the side in the route (0: the first side).</summary>
        public int Index { get; set; }
        public string SideEDRPOU { get; set; }
        public string SideDept { get; set; }
        public string SideName { get; set; }

        /// <summary>The document has a route table, i.e. it goes through several sides.</summary>
        public static bool IsDocMultisided(VisualDocument doc)
        {
            return doc?.GetTable(RouteTableName) != null;
        }

        /// <summary>The sides of the document's route in route order; empty when it has no route table.</summary>
        public static List<DocRouteSide> FormListFromVisualDocument(VisualDocument doc)
        {
            var sides = new List<DocRouteSide>();
            IDocumentTable table = doc?.GetTable(RouteTableName);
            if (table == null)
                return sides;

            for (int i = 0; i < table.GetRowCount(); i++)
            {
                IDocumentRow row = table.GetRow(i);
                string edrpou = row.GetStringValue("DOCROUTE_EDRPOU");
                if (string.IsNullOrEmpty(edrpou))
                    continue;
                int.TryParse(row.GetStringValue("DOCROUTE_POSITION"), out int position);
                sides.Add(new DocRouteSide
                {
                    Index = position,
                    SideEDRPOU = edrpou,
                    SideDept = row.GetStringValue("DOCROUTE_DEPT") ?? string.Empty,
                    SideName = row.GetStringValue("DOCROUTE_NAME")
                });
            }
            sides.Sort((a, b) => a.Index.CompareTo(b.Index));
            return sides;
        }
    }
}
