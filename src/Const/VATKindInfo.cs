/*
 * Holds dated tables that list, for each VAT declaration kind, its documents with their form
 * codes, and looks codes up in both directions. GetFormCodeVATDocByPerDateAndDocType picks the
 * table in force on a period date by walking two parallel arrays of start dates and tables. It
 * then returns the form code for a kind and document type, or 0 when that table has none.
 * GetVATKindByFormCode and GetDocTypeByFormCode go the other way: they scan the tables one after
 * another in a fixed order until an entry's form code equals the one given, and return Main or
 * None when nothing matches. The tables are static readonly arrays that the methods read and never
 * write, so the methods need no particular call order.
 */
using System;

namespace ZvitShared.Const
{
    /// <summary>
    /// One row of a table: a declaration kind, its caption and the documents that belong to it. The
    /// static fields below group rows into tables, and the static methods read those tables without
    /// changing them. A table is chosen either by period date or by a fixed search order. Within
    /// it, a row is chosen by Kind, and a document by DocType or FormCode.
    /// </summary>
    public class VATKindInfo
    {
        /// <summary>
        /// Key that GetFormCodeVATDocByPerDateAndDocType compares with its kind argument, and the
        /// value GetVATKindByFormCode returns when a code is found in this row.
        /// </summary>
        public VATKind Kind;
        /// <summary>
        /// Text for the row, set from a VATRes member in every table here; none of the lookup
        /// methods read it.
        /// </summary>
        public string Caption;
        /// <summary>
        /// Documents of this kind in listing order. The order matters: the forward lookup returns
        /// the first entry with the requested DocType, and the reverse lookups stop at the first
        /// entry whose FormCode matches. So a document type listed twice in one row answers the
        /// forward lookup with its earlier code.
        /// </summary>
        public VATDocInfo[] DocsInfo;


        /// <summary>
        /// Stores the three values as given, with no checks. The array reference is kept rather
        /// than copied, so the row and the code that built the array share the same elements. A
        /// null docsInfo would fail only later, when a lookup's foreach reached this row and threw
        /// NullReferenceException.
        /// </summary>
        public VATKindInfo(VATKind kind, string caption, VATDocInfo[] docsInfo)
        {
            Kind = kind;
            Caption = caption;
            // The tables holding these rows are readonly only as references; the rows' fields stay
            // public and writable. Assigning Kind or DocsInfo on a row, or replacing an element of
            // its array, changes the answers of every later lookup for all callers.
            DocsInfo = docsInfo;
        }

        /// <summary>
        /// Функция возвращает FormCode ВАТ документа по коду ВАТ декларации по ВАТ документа
        /// </summary>
        /// <param name="perDate">Дата периода</param>
        /// <param name="kind">Код типа декларации</param>
        /// <param name="docType">Код типа документа</param>
        public static int GetFormCodeVATDocByPerDateAndDocType(DateTime perDate, VATKind kind, VATDocType docType)
        {
            // 0 is what the caller gets when the chosen table has no row of the requested kind, or
            // when that row has no entry of the requested document type. For example, the
            // Individual row of VATS_01012016 lists UtochRozSD but no UtochRoz, so Individual with
            // UtochRoz on a date that selects that table returns 0.
            int res = 0;
            // Codes are taken from the table in force on the period date: the last one whose
            // start date is not after it, and VATS before 2012.
            DateTime[] starts = { new DateTime(2012, 1, 1), new DateTime(2012, 3, 1), new DateTime(2013, 3, 1), new DateTime(2014, 1, 1),
                new DateTime(2014, 12, 1), new DateTime(2015, 2, 1), new DateTime(2016, 1, 1), new DateTime(2016, 8, 1), new DateTime(2017, 3, 1),
                new DateTime(2018, 6, 1), new DateTime(2020, 1, 1), new DateTime(2021, 3, 1), new DateTime(2023, 5, 1), new DateTime(2023, 8, 1),
                new DateTime(2024, 11, 1) };
            // tables[i] is the table that starts at starts[i], so the two arrays must keep the
            // same length and the same order, with starts ascending. Both hold 15 entries, and a
            // new table needs its start date appended at the matching index. If starts were longer
            // than tables, the loop would index past the end of tables and throw
            // IndexOutOfRangeException.
            VATKindInfo[][] tables = { VATS_01012012, VATS_01032012, VATS_01032013, VATS_01012014, VATS_01122014, VATS_01022015, VATS_01012016,
                VATS_01082016, VATS_01032017, VATS_01062018, VATS_01012020, VATS_01032021, VATS_01052023, VATS_01082023, VATS_01112024 };
            // Answer for period dates earlier than the first start, when the loop below assigns
            // nothing.
            VATKindInfo[] vats = VATS;
            // Walks the starts in rising order and overwrites vats until a start lies after
            // perDate, so the last table whose start is not after the date wins. Trace a date
            // after the seventh start but before the eighth: i runs from 0 to 6, assigning
            // tables[0] through tables[6]. Then starts[7] is later, the loop stops, and vats is
            // VATS_01012016. A date equal to a start selects that start's table, and any date
            // after the last start keeps VATS_01112024. Because i < starts.Length is tested first,
            // starts[i] is never read past the end.
            for (int i = 0; i < starts.Length && perDate >= starts[i]; i++)
                vats = tables[i];
            // Goes through every row of the chosen table and does not stop after a match. If one
            // kind were listed twice in a table, the later row's entry would overwrite res.
            foreach (VATKindInfo VATKINDINFO in vats)
            {
                // Kind equality selects the row. VATS_01022015 and every table after it in the
                // date list have no MilkMeat row, so a MilkMeat request on a date that selects one
                // of them never enters the inner loop and returns 0.
                if (VATKINDINFO.Kind == kind)
                {
                    // Scans this kind's documents in listing order and stops at the first one of
                    // the requested type. In VATS_01082016 the Agricultural row lists Dod9 twice,
                    // first as J0294309 and then as J0294402. So a date that selects that table,
                    // with Agricultural and Dod9, yields the FormCode of the J0294309 entry; the
                    // J0294402 entry is never returned from here.
                    foreach (VATDocInfo DOCSINFO in VATKINDINFO.DocsInfo)
                    {
                        // DocType equality picks the entry. A type that the row lacks, such as
                        // Dod10 under Main, which no table here lists, leaves res at 0.
                        if (DOCSINFO.DocType == docType)
                        {
                            // The result is the entry's stored FormCode as an int; the entry's
                            // export kind plays no part in the answer.
                            res = DOCSINFO.FormCode;
                            // Leaves only the inner loop over documents. The outer loop still
                            // visits the remaining rows, which matters only if the same kind
                            // appears again in the table.
                            break;
                        }
                    }
                }
            }
            // Example with the newest tables and Main with Dod5. A date that selects
            // VATS_01032021, VATS_01052023 or VATS_01082023 returns 0, because their Main rows
            // have no Dod5 entry. A date that selects VATS_01112024 returns the FormCode of the
            // J0215726 entry.
            return res;
        }

        /// <summary>
        /// Функция возвращает VATKind по FormCode
        /// </summary>
        /// <param name="FormCode">long форма документа VAT</param>
        public static VATKind GetVATKindByFormCode(long FormCode)
        {
            // Main is also the answer when no table holds the code, so a result of Main does not
            // prove the code was found. The find flag that would tell the two cases apart is not
            // returned.
            VATKind res = VATKind.Main;
            // Set when any table matches. Every later table search is guarded by it, so the first
            // table in the search order that holds the code decides the result.
            bool find = false;
            // First table searched, ahead of both older and newer ones. The Reduced and
            // Agricultural rows of VATS_01032017 through VATS_01112024 repeat this table's entries
            // code for code, so those codes are answered here and the later tables are never
            // reached for them. J0290802, for instance, resolves to Reduced in this block.
            foreach (VATKindInfo VATKINDINFO in VATS_01082016)
            {
                // Each row's documents are scanned in listing order. Only FormCode is compared;
                // DocType and export kind are not looked at.
                foreach (VATDocInfo DOCSINFO in VATKINDINFO.DocsInfo)
                {
                    // Compares the stored FormCode with the long argument. If no entry in this
                    // table matches, find stays false and the search moves on to the next table.
                    if (DOCSINFO.FormCode == FormCode)
                    {
                        // The row's Kind is taken, not the entry's DocType; GetDocTypeByFormCode
                        // runs the same scan to get the type.
                        res = VATKINDINFO.Kind;
                        // Marks the code as found, so none of the guarded blocks below runs and
                        // the loop over the newest tables exits on its first check.
                        find = true;
                        // Ends only the document loop. The remaining rows of VATS_01082016 are
                        // still scanned, so within one table the last row holding the code would
                        // set res.
                        break;
                    }
                }
            }
            // Reached only when VATS_01082016 has no match. Each block that follows repeats the
            // same scan on the next table, in this order: VATS_01012016, VATS_01022015,
            // VATS_01122014, VATS_01012014, VATS_01032013, VATS_01032012, VATS_01012012, VATS,
            // and then VATS_01032017 through VATS_01112024. Changing that order changes which
            // table answers a code listed in more than one of them.
            if (!find)
            {
                // Second table searched. A code such as J0200117, listed under Main only here,
                // misses VATS_01082016 and resolves to Main in this block. J0290801 under Reduced
                // and J0294401 under Agricultural are found here as well.
                foreach (VATKindInfo VATKINDINFO in VATS_01012016)
                {
                    // Rows are visited in their listed order: Main, Reduced, Agricultural,
                    // Individual. This table has no MilkMeat row, so a MilkMeat code cannot match
                    // here and falls through to the next block.
                    foreach (VATDocInfo DOCSINFO in VATKINDINFO.DocsInfo)
                    {
                        // J0294401 under Agricultural is matched at this comparison, while
                        // J0294402 from the same row position was already settled by the first
                        // block and never gets this far.
                        if (DOCSINFO.FormCode == FormCode)
                        {
                            res = VATKINDINFO.Kind;
                            find = true;
                            break;
                        }
                    }
                }
            }
            // Reached only when VATS_01082016 and VATS_01012016 have both missed.
            if (!find)
            {
                // VATS_01022015 is searched before VATS_01122014, although it comes later in the
                // date list. J0299707 is listed as Main's Statement in both, so this block answers
                // it. Because the kind is the same in both places, the order does not change the
                // result for that code.
                foreach (VATKindInfo VATKINDINFO in VATS_01022015)
                {
                    // This table's rows are Main, Reduced, Agricultural and Individual, and its
                    // Main row has no Acc entry. So an Acc code is never matched here and is first
                    // found in an older table further down.
                    foreach (VATDocInfo DOCSINFO in VATKINDINFO.DocsInfo)
                    {
                        if (DOCSINFO.FormCode == FormCode)
                        {
                            res = VATKINDINFO.Kind;
                            find = true;
                            break;
                        }
                    }
                }
            }
            // Three tables have missed by this point: VATS_01082016, VATS_01012016 and
            // VATS_01022015.
            if (!find)
            {
                // VATS_01122014 is the first table in the search order that has a MilkMeat row,
                // because the three tables searched before it list none. J0200814 under MilkMeat
                // is therefore first found here.
                foreach (VATKindInfo VATKINDINFO in VATS_01122014)
                {
                    // Rows here are Main, Reduced, Agricultural, MilkMeat and Individual, one of
                    // each kind, so a match here can give any of the five kinds.
                    foreach (VATDocInfo DOCSINFO in VATKINDINFO.DocsInfo)
                    {
                        if (DOCSINFO.FormCode == FormCode)
                        {
                            res = VATKINDINFO.Kind;
                            find = true;
                            break;
                        }
                    }
                }
            }
            // Guard for VATS_01012014; skipped once any of the four tables above has matched.
            if (!find)
            {
                // VATS_01012014 answers its own codes, such as J0200114 under Main or J0200813
                // under MilkMeat, none of which appear in the tables searched before it.
                foreach (VATKindInfo VATKINDINFO in VATS_01012014)
                {
                    // Entries here carry export kinds for Dod6 and Dod8, but the comparison below
                    // ignores export kind, so only the code decides a match.
                    foreach (VATDocInfo DOCSINFO in VATKINDINFO.DocsInfo)
                    {
                        if (DOCSINFO.FormCode == FormCode)
                        {
                            res = VATKINDINFO.Kind;
                            find = true;
                            break;
                        }
                    }
                }
            }
            // Guard for VATS_01032013; five tables have missed by now.
            if (!find)
            {
                // J0215502, Main's Acc entry, is listed in VATS_01032013, VATS_01032012 and
                // VATS_01012012. This block is the first of the three in the search order, so it
                // answers Main for that code and the two older tables are not read for it.
                foreach (VATKindInfo VATKINDINFO in VATS_01032013)
                {
                    foreach (VATDocInfo DOCSINFO in VATKINDINFO.DocsInfo)
                    {
                        if (DOCSINFO.FormCode == FormCode)
                        {
                            res = VATKINDINFO.Kind;
                            find = true;
                            break;
                        }
                    }
                }
            }
            // Guard for VATS_01032012, reached after six misses.
            if (!find)
            {
                // VATS_01032012 shares many codes with VATS_01012012, for example J0200510 and
                // J0217004 under Main, and those are settled here because this block runs first.
                // Codes that no earlier table lists, such as J0200112 or J0215703, are new to this
                // block.
                foreach (VATKindInfo VATKINDINFO in VATS_01032012)
                {
                    // The Reduced and Agricultural rows here are identical, entry for entry, to
                    // those of VATS_01012012, so every code in those two rows gets its answer in
                    // this block.
                    foreach (VATDocInfo DOCSINFO in VATKINDINFO.DocsInfo)
                    {
                        if (DOCSINFO.FormCode == FormCode)
                        {
                            res = VATKINDINFO.Kind;
                            find = true;
                            break;
                        }
                    }
                }
            }
            // Guard for VATS_01012012, the last of the dated tables searched before VATS.
            if (!find)
            {
                // Only codes that no earlier table lists can reach VATS_01012012, for instance
                // J0200111 and J0215702 under Main, or J0287005 under MilkMeat.
                foreach (VATKindInfo VATKINDINFO in VATS_01012012)
                {
                    foreach (VATDocInfo DOCSINFO in VATKINDINFO.DocsInfo)
                    {
                        if (DOCSINFO.FormCode == FormCode)
                        {
                            res = VATKINDINFO.Kind;
                            find = true;
                            break;
                        }
                    }
                }
            }
            // Guard for VATS, the table used for period dates before the first start in
            // GetFormCodeVATDocByPerDateAndDocType.
            if (!find)
            {
                // VATS is searched after the eight tables above. An entry listed only here, such as
                // "J0200809" under MilkMeat with Declar, is reached only after those eight have missed.
                foreach (VATKindInfo VATKINDINFO in VATS)
                {
                    // Codes listed only in VATS, such as J0200110 under Main or F0200110 under
                    // Individual, resolve in this block.
                    foreach (VATDocInfo DOCSINFO in VATKINDINFO.DocsInfo)
                    {
                        // J0200809 sits in the MilkMeat row, the fourth of the five rows here, so
                        // the Main, Reduced and Agricultural rows are scanned in full before it is
                        // reached.
                        if (DOCSINFO.FormCode == FormCode)
                        {
                            res = VATKINDINFO.Kind;
                            find = true;
                            break;
                        }
                    }
                }
            }
            // The seven newest tables, in rising start order, are searched last. A new array of
            // these table references is built on each call. A table added to the date list in
            // GetFormCodeVATDocByPerDateAndDocType but not here would leave its codes unknown to
            // this method.
            foreach (VATKindInfo[] VATTABLE in new[] { VATS_01032017, VATS_01062018, VATS_01012020, VATS_01032021, VATS_01052023, VATS_01082023, VATS_01112024 })
            {
                // Checked before each table, so a match anywhere above skips the whole loop, and a
                // match in one of these tables stops the search before the next. Tracing J0200120
                // under Main: every block above misses, and VATS_01032017 is scanned fully without
                // a match. VATS_01062018 then sets Main, and the check at the start of the next
                // pass breaks before VATS_01012020.
                if (find)
                    break;
                // Each row of the current table is scanned to its end, even after a match, because
                // the break below leaves only the document loop.
                foreach (VATKindInfo VATKINDINFO in VATTABLE)
                {
                    // These tables' Reduced and Agricultural codes were already matched in
                    // VATS_01082016, so only Main and Individual codes can still be settled inside
                    // this loop.
                    foreach (VATDocInfo DOCSINFO in VATKINDINFO.DocsInfo)
                    {
                        // Same FormCode equality as in the blocks above; a code absent from all
                        // seven tables leaves find false to the end.
                        if (DOCSINFO.FormCode == FormCode)
                        {
                            // Codes listed only in these tables, such as J0200126 or J0215726
                            // under Main in VATS_01112024, get their kind here.
                            res = VATKINDINFO.Kind;
                            find = true;
                            // Ends only the document scan; the find check at the top of the outer
                            // loop stops the move to the next table.
                            break;
                        }
                    }
                }
            }
            // Main when nothing matched; otherwise the kind from the first table in the search
            // order that holds the code.
            return res;
        }


        /// <summary>
        /// Функция возвращает VATDocType по FormCode
        /// </summary>
        /// <param name="FormCode">long форма документа VAT</param>
        public static VATDocType GetDocTypeByFormCode(long FormCode)
        {
            // No entry in these tables is built with None, so None here means the code was found
            // in no table. This differs from the kind lookup, whose default is also a real answer.
            VATDocType res = VATDocType.None;
            // Guards every later search in the same way as in GetVATKindByFormCode.
            bool find = false;
            // VATS_01082016 is searched first again. J0294402 and J0294309 both come back as Dod9
            // from its Agricultural row, and J0290802 as Dod10 from its Reduced row.
            foreach (VATKindInfo VATKINDINFO in VATS_01082016)
            {
                // Same document scan as the kind lookup; only the value copied out on a match
                // differs.
                foreach (VATDocInfo DOCSINFO in VATKINDINFO.DocsInfo)
                {
                    if (DOCSINFO.FormCode == FormCode)
                    {
                        // The matching entry's DocType is taken and the row's Kind is not read.
                        res = DOCSINFO.DocType;
                        find = true;
                        // Leaves only the document loop. Later rows of this table are still
                        // scanned, and a later matching entry would overwrite res.
                        break;
                    }
                }
            }
            // Falls back through the tables in the same order as GetVATKindByFormCode, from
            // VATS_01012016 down to VATS, then VATS_01032017 through VATS_01112024. Both methods
            // must keep this order for a kind and a document type to come from the same table.
            if (!find)
            {
                // From this table, J0215607 returns Msg and J0299708 returns Statement; neither is
                // listed in VATS_01082016.
                foreach (VATKindInfo VATKINDINFO in VATS_01012016)
                {
                    // Rows are scanned Main, Reduced, Agricultural, Individual, with no MilkMeat
                    // row, so MilkMeat codes get no type from this block.
                    foreach (VATDocInfo DOCSINFO in VATKINDINFO.DocsInfo)
                    {
                        if (DOCSINFO.FormCode == FormCode)
                        {
                            res = DOCSINFO.DocType;
                            find = true;
                            break;
                        }
                    }
                }
            }
            // Guard for VATS_01022015, reached after two misses.
            if (!find)
            {
                // J0215606 gives Msg here. J0299707 gives Statement in this block before
                // VATS_01122014 is ever read, so its type comes from this table's Main row.
                foreach (VATKindInfo VATKINDINFO in VATS_01022015)
                {
                    foreach (VATDocInfo DOCSINFO in VATKINDINFO.DocsInfo)
                    {
                        if (DOCSINFO.FormCode == FormCode)
                        {
                            res = DOCSINFO.DocType;
                            find = true;
                            break;
                        }
                    }
                }
            }
            // Guard for VATS_01122014, reached after three misses.
            if (!find)
            {
                // J0215504 gives Acc and J0215605 gives Msg. MilkMeat codes such as J0285703,
                // listed as Dod7, are first reachable here.
                foreach (VATKindInfo VATKINDINFO in VATS_01122014)
                {
                    foreach (VATDocInfo DOCSINFO in VATKINDINFO.DocsInfo)
                    {
                        if (DOCSINFO.FormCode == FormCode)
                        {
                            res = DOCSINFO.DocType;
                            find = true;
                            break;
                        }
                    }
                }
            }
            // Guard for VATS_01012014, reached after four misses.
            if (!find)
            {
                // J0215503 gives Acc and J0299305 gives Dod6 from this table's Main row.
                foreach (VATKindInfo VATKINDINFO in VATS_01012014)
                {
                    foreach (VATDocInfo DOCSINFO in VATKINDINFO.DocsInfo)
                    {
                        if (DOCSINFO.FormCode == FormCode)
                        {
                            res = DOCSINFO.DocType;
                            find = true;
                            break;
                        }
                    }
                }
            }
            // Guard for VATS_01032013, reached after five misses.
            if (!find)
            {
                // Types follow how this table lists its entries: J0209304 comes back as Dod9 and
                // J0290503 as Dod8 from the Reduced row. J0215502 gives Acc here before
                // VATS_01032012 or VATS_01012012 is reached.
                foreach (VATKindInfo VATKINDINFO in VATS_01032013)
                {
                    foreach (VATDocInfo DOCSINFO in VATKINDINFO.DocsInfo)
                    {
                        if (DOCSINFO.FormCode == FormCode)
                        {
                            res = DOCSINFO.DocType;
                            find = true;
                            break;
                        }
                    }
                }
            }
            // Guard for VATS_01032012, reached after six misses.
            if (!find)
            {
                // J0215703 gives Dod7 and J0287006 gives UtochRozSD. Codes this table shares with
                // VATS_01012012, such as J0217102 for UtochRoz, are settled here.
                foreach (VATKindInfo VATKINDINFO in VATS_01032012)
                {
                    foreach (VATDocInfo DOCSINFO in VATKINDINFO.DocsInfo)
                    {
                        if (DOCSINFO.FormCode == FormCode)
                        {
                            res = DOCSINFO.DocType;
                            find = true;
                            break;
                        }
                    }
                }
            }
            // Guard for VATS_01012012, reached after seven misses.
            if (!find)
            {
                // Only codes listed in VATS_01012012 and in none of the tables searched so far
                // reach a match here: J0215702 gives Dod7 and J0287005 gives UtochRozSD.
                foreach (VATKindInfo VATKINDINFO in VATS_01012012)
                {
                    foreach (VATDocInfo DOCSINFO in VATKINDINFO.DocsInfo)
                    {
                        if (DOCSINFO.FormCode == FormCode)
                        {
                            res = DOCSINFO.DocType;
                            find = true;
                            break;
                        }
                    }
                }
            }
            // VATS is searched after the dated tables up to VATS_01082016. An entry listed only
            // here, such as "J0200809" under MilkMeat, is reached only after each of those has missed.
            if (!find)
            {
                // From VATS, J0215202 gives Dod2 and J0290501 gives Dod5. A code that misses here
                // and is absent from the seven newest tables leaves res at None.
                foreach (VATKindInfo VATKINDINFO in VATS)
                {
                    // In VATS the Reduced row lists J0209202 as Dod2 while exporting it as Dod5,
                    // so this lookup returns Dod2 for it. The type comes from each entry's
                    // DocType, not from its export kind.
                    foreach (VATDocInfo DOCSINFO in VATKINDINFO.DocsInfo)
                    {
                        if (DOCSINFO.FormCode == FormCode)
                        {
                            res = DOCSINFO.DocType;
                            find = true;
                            break;
                        }
                    }
                }
            }
            // The same seven newest tables as in the kind lookup, in the same order, built into a
            // new array on every call.
            foreach (VATKindInfo[] VATTABLE in new[] { VATS_01032017, VATS_01062018, VATS_01012020, VATS_01032021, VATS_01052023, VATS_01082023, VATS_01112024 })
            {
                // Tracing J0215319: it misses every block above, and VATS_01032017 returns Dod9
                // from its Main row. This check then ends the loop before VATS_01062018.
                if (find)
                    break;
                foreach (VATKindInfo VATKINDINFO in VATTABLE)
                {
                    // Main rows list Dod9 only in VATS_01032017, VATS_01062018 and VATS_01012020
                    // among these seven, so J0215320 gets Dod9 on the second pass and J0215321 on
                    // the third.
                    foreach (VATDocInfo DOCSINFO in VATKINDINFO.DocsInfo)
                    {
                        if (DOCSINFO.FormCode == FormCode)
                        {
                            // Codes such as J0299826 (Dod3) and J0215826 (Dod6) appear only in
                            // VATS_01112024 and get their type here after the six earlier tables
                            // in this loop have missed.
                            res = DOCSINFO.DocType;
                            find = true;
                            // Leaves only the document scan; the check at the top of the outer
                            // loop then stops the move to later tables.
                            break;
                        }
                    }
                }
            }
            // None if no table matched; otherwise the DocType from the first table in the search
            // order that holds the code.
            return res;
        }

        /// <summary>
        /// Данные line+документы для отображения в сетке связанных документов
        /// </summary>
        public static readonly VATKindInfo[] VATS = new[]
        {
            new VATKindInfo(VATKind.Main, VATRes.VATKindMain,
                new VATDocInfo[]
                {
                    new VATDocInfo(VATDocType.Declar, "J0200110", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0200509", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "J0215202"),
                    new VATDocInfo(VATDocType.Dod3, "J0200607"),
                    new VATDocInfo(VATDocType.Dod4, "J0299803"),
                    new VATDocInfo(VATDocType.Dod5, "J0215102", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod6, "J0299302"),
                    new VATDocInfo(VATDocType.Dod7, "J0215701"),
                    new VATDocInfo(VATDocType.Dod8, "J0215801")
                }),
            new VATKindInfo(VATKind.Reduced, VATRes.VATKindReduced,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209003", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0209103", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "J0209202", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod3, "J0209302"),
                    new VATDocInfo(VATDocType.Dod4, "J0299002"),
                    new VATDocInfo(VATDocType.Dod5, "J0290501")
                }),
            new VATKindInfo(VATKind.Agricultural, VATRes.VATKindAgricultural,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209402", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0294102", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "J0294202", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod3, "J0294302"),
                    new VATDocInfo(VATDocType.Dod4, "J0294002"),
                    new VATDocInfo(VATDocType.Dod5, "J0294501")
                }),
            new VATKindInfo(VATKind.MilkMeat, VATRes.VATKindMilkMeat,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0200809", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0201109", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "J0285103", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod3, "J0299402"),
                    new VATDocInfo(VATDocType.Dod4, "J0285401")
            }),
    new VATKindInfo(VATKind.Individual, VATRes.VATKindIndividual,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "F0200110", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "F0200409", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "F0215202"),
                    new VATDocInfo(VATDocType.Dod3, "F0200507"),
                    new VATDocInfo(VATDocType.Dod4, "F0299803"),
                    new VATDocInfo(VATDocType.Dod5, "F0215102", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod6, "F0299302"),
                    new VATDocInfo(VATDocType.Dod7, "F0215701"),
                    new VATDocInfo(VATDocType.Dod8, "F0215801")} )
        };

        /// <summary>
        /// Данные line+документы для отображения в сетке связанных документов
        /// со 01.01.2012 до 28.02.2012
        /// </summary>
        public static readonly VATKindInfo[] VATS_01012012 = new[]
        {
            new VATKindInfo(VATKind.Main, VATRes.VATKindMain,
                new VATDocInfo[]
                {
                    new VATDocInfo(VATDocType.Declar, "J0200111", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0200510", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "J0215203"),
                    new VATDocInfo(VATDocType.Dod3, "J0200608"),
                    new VATDocInfo(VATDocType.Dod4, "J0299804"),
                    new VATDocInfo(VATDocType.Dod5, "J0215103", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod6, "J0299303"),
                    new VATDocInfo(VATDocType.Dod7, "J0215702"),
                    new VATDocInfo(VATDocType.Dod8, "J0215802"),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0217004"),
                    new VATDocInfo(VATDocType.UtochRoz, "J0217102"),

                    new VATDocInfo(VATDocType.Msg, "J0215602"),
                    new VATDocInfo(VATDocType.Statement, "J0299703"),
                    new VATDocInfo(VATDocType.Acc, "J0215502")
                }),
            new VATKindInfo(VATKind.Reduced, VATRes.VATKindReduced,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209004", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0209104", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "J0209203", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod3, "J0209303"),
                    new VATDocInfo(VATDocType.Dod4, "J0299003"),
                    new VATDocInfo(VATDocType.Dod5, "J0290502"),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0297004"),
                    new VATDocInfo(VATDocType.UtochRoz, "J0297102")
                }),
            new VATKindInfo(VATKind.Agricultural, VATRes.VATKindAgricultural,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209403", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0294103", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "J0294203", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod3, "J0294303"),
                    new VATDocInfo(VATDocType.Dod4, "J0294003"),
                    new VATDocInfo(VATDocType.Dod5, "J0294502"),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0294703"),
                    new VATDocInfo(VATDocType.UtochRoz, "J0294802")

                }),
            new VATKindInfo(VATKind.MilkMeat, VATRes.VATKindMilkMeat,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0200810", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0201110", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "J0285104", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod3, "J0299403"),
                    new VATDocInfo(VATDocType.Dod4, "J0285402"),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0287005"),
                    new VATDocInfo(VATDocType.UtochRoz, "J0287102")
                }),
    new VATKindInfo(VATKind.Individual, VATRes.VATKindIndividual,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "F0200111", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "F0200410", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "F0215203"),
                    new VATDocInfo(VATDocType.Dod3, "F0200508"),
                    new VATDocInfo(VATDocType.Dod4, "F0299804"),
                    new VATDocInfo(VATDocType.Dod5, "F0215103", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod6, "F0299303"),
                    new VATDocInfo(VATDocType.Dod7, "F0215702"),
                    new VATDocInfo(VATDocType.Dod8, "F0215802"),

                    new VATDocInfo(VATDocType.UtochRozSD, "F0217004"),
                    new VATDocInfo(VATDocType.UtochRoz, "F0217102"),

                    new VATDocInfo(VATDocType.Acc, "F0215502")
                })
        };

        /// <summary>
        /// Данные line+документы для отображения в сетке связанных документов
        /// с 01.03.2012 до 28.02.2013
        /// </summary>
        public static readonly VATKindInfo[] VATS_01032012 = new[]
        {
            new VATKindInfo(VATKind.Main, VATRes.VATKindMain,
                new VATDocInfo[]
                {
                    new VATDocInfo(VATDocType.Declar, "J0200112", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0200510", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "J0215203"),
                    new VATDocInfo(VATDocType.Dod3, "J0200608"),
                    new VATDocInfo(VATDocType.Dod4, "J0299804"),
                    new VATDocInfo(VATDocType.Dod5, "J0215103", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod6, "J0299303"),
                    new VATDocInfo(VATDocType.Dod7, "J0215703"),
                    new VATDocInfo(VATDocType.Dod8, "J0215802"),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0217004"),
                    new VATDocInfo(VATDocType.UtochRoz, "J0217102"),

                    new VATDocInfo(VATDocType.Msg, "J0215602"),
                    new VATDocInfo(VATDocType.Statement, "J0299703"),
                    new VATDocInfo(VATDocType.Acc, "J0215502")
                }),

            new VATKindInfo(VATKind.Reduced, VATRes.VATKindReduced,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209004", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0209104", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "J0209203", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod3, "J0209303"),
                    new VATDocInfo(VATDocType.Dod4, "J0299003"),
                    new VATDocInfo(VATDocType.Dod5, "J0290502"),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0297004"),
                    new VATDocInfo(VATDocType.UtochRoz, "J0297102")
                }),
            new VATKindInfo(VATKind.Agricultural, VATRes.VATKindAgricultural,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209403", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0294103", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "J0294203", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod3, "J0294303"),
                    new VATDocInfo(VATDocType.Dod4, "J0294003"),
                    new VATDocInfo(VATDocType.Dod5, "J0294502"),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0294703"),
                    new VATDocInfo(VATDocType.UtochRoz, "J0294802"),
                }),
            new VATKindInfo(VATKind.MilkMeat, VATRes.VATKindMilkMeat,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0200811", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0201110", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "J0285104", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod3, "J0299403"),
                    new VATDocInfo(VATDocType.Dod4, "J0285402"),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0287006"),
                    new VATDocInfo(VATDocType.UtochRoz, "J0287103"),
                }),
    new VATKindInfo(VATKind.Individual, VATRes.VATKindIndividual,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "F0200112", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "F0200410", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "F0215203"),
                    new VATDocInfo(VATDocType.Dod3, "F0200508"),
                    new VATDocInfo(VATDocType.Dod4, "F0299804"),
                    new VATDocInfo(VATDocType.Dod5, "F0215103", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod6, "F0299303"),
                    new VATDocInfo(VATDocType.Dod7, "F0215703"),
                    new VATDocInfo(VATDocType.Dod8, "F0215802"),

                    new VATDocInfo(VATDocType.UtochRozSD, "F0217004"),
                    new VATDocInfo(VATDocType.UtochRoz, "F0217102"),

                    new VATDocInfo(VATDocType.Acc, "F0215502")
                })
        };

        /// <summary>
        /// Данные line+документы для отображения в сетке связанных документов
        /// с 01.03.2013 до 31.12.2013
        /// </summary>
        public static readonly VATKindInfo[] VATS_01032013 = new[]
        {
            new VATKindInfo(VATKind.Main, VATRes.VATKindMain,
                new VATDocInfo[]
                {
                    new VATDocInfo(VATDocType.Declar, "J0200113", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0200511", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "J0215204"),
                    new VATDocInfo(VATDocType.Dod3, "J0200609"),
                    new VATDocInfo(VATDocType.Dod4, "J0299805"),
                    new VATDocInfo(VATDocType.Dod5, "J0215104", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod6, "J0299304"),
                    new VATDocInfo(VATDocType.Dod7, "J0215704"),
                    new VATDocInfo(VATDocType.Dod8, "J0215803"),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0217005"),
                    new VATDocInfo(VATDocType.UtochRoz, "J0217103"),

                    new VATDocInfo(VATDocType.Msg, "J0215603"),
                    new VATDocInfo(VATDocType.Statement, "J0299704"),
                    new VATDocInfo(VATDocType.Acc, "J0215502")
                }),

            new VATKindInfo(VATKind.Reduced,VATRes.VATKindReduced,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209005", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0209105", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0209204", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod9, "J0209304"),
                    new VATDocInfo(VATDocType.Dod6, "J0299004"),
                    new VATDocInfo(VATDocType.Dod7, "J0290701"),

                    new VATDocInfo(VATDocType.Dod8, "J0290503"),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0297005"),
                    new VATDocInfo(VATDocType.UtochRoz, "J0297103")
                }),
            new VATKindInfo(VATKind.Agricultural, VATRes.VATKindAgricultural,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209404", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0294104", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0294204", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod9, "J0294304"),
                    new VATDocInfo(VATDocType.Dod6, "J0294004"),
                    new VATDocInfo(VATDocType.Dod7, "J0294601"),

                    new VATDocInfo(VATDocType.Dod8, "J0294503"),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0294704"),
                    new VATDocInfo(VATDocType.UtochRoz, "J0294803"),
                }),
            new VATKindInfo(VATKind.MilkMeat, VATRes.VATKindMilkMeat,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0200812", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0201111", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0285105", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod6, "J0299404"),
                    new VATDocInfo(VATDocType.Dod7, "J0285701"),

                    new VATDocInfo(VATDocType.Dod8, "J0285403"),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0287007"),
                    new VATDocInfo(VATDocType.UtochRoz, "J0287104"),
                }),
    new VATKindInfo(VATKind.Individual, VATRes.VATKindIndividual,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "F0200113", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "F0200411", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "F0215204"),
                    new VATDocInfo(VATDocType.Dod3, "F0200509"),
                    new VATDocInfo(VATDocType.Dod4, "F0299805"),
                    new VATDocInfo(VATDocType.Dod5, "F0215104", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod6, "F0299304"),
                    new VATDocInfo(VATDocType.Dod7, "F0215704"),
                    new VATDocInfo(VATDocType.Dod8, "F0215803"),

                    new VATDocInfo(VATDocType.UtochRozSD, "F0217005"),
                    new VATDocInfo(VATDocType.UtochRoz, "F0217103"),

                    new VATDocInfo(VATDocType.Statement, "F0299702"),
                    new VATDocInfo(VATDocType.Acc, "F0215502")
                })
        };

        /// <summary>
        /// Данные line+документы для отображения в сетке связанных документов
        /// с 01.01.2014 до 30.11.2014
        /// </summary>
        public static readonly VATKindInfo[] VATS_01012014 = new[]
        {
            new VATKindInfo(VATKind.Main, VATRes.VATKindMain,
                new VATDocInfo[]
                {
                    new VATDocInfo(VATDocType.Declar, "J0200114", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0200512", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "J0215205"),
                    new VATDocInfo(VATDocType.Dod3, "J0200610"),
                    new VATDocInfo(VATDocType.Dod4, "J0299806"),
                    new VATDocInfo(VATDocType.Dod5, "J0215105", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod6, "J0299305", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0215705"),
                    new VATDocInfo(VATDocType.Dod8, "J0215804", VATExportKind.Dod8),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0217006"),
                    new VATDocInfo(VATDocType.UtochRoz, "J0217104"),

                    new VATDocInfo(VATDocType.Msg, "J0215604"),
                    new VATDocInfo(VATDocType.Statement, "J0299705"),
                    new VATDocInfo(VATDocType.Acc, "J0215503")
                }),

            new VATKindInfo(VATKind.Reduced,VATRes.VATKindReduced,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209006", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0209106", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0209205", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod9, "J0209305"),
                    new VATDocInfo(VATDocType.Dod6, "J0299005", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0290702"),

                    new VATDocInfo(VATDocType.Dod8, "J0290504", VATExportKind.Dod8),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0297006"),
                    new VATDocInfo(VATDocType.UtochRoz, "J0297104")
                }),
            new VATKindInfo(VATKind.Agricultural, VATRes.VATKindAgricultural,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209405", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0294105", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0294205", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod9, "J0294305"),
                    new VATDocInfo(VATDocType.Dod6, "J0294005", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0294602"),

                    new VATDocInfo(VATDocType.Dod8, "J0294504", VATExportKind.Dod8),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0294705"),
                    new VATDocInfo(VATDocType.UtochRoz, "J0294804")

                }),
            new VATKindInfo(VATKind.MilkMeat, VATRes.VATKindMilkMeat,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0200813", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0201112", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0285106", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod6, "J0299405", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0285702"),

                    new VATDocInfo(VATDocType.Dod8, "J0285404", VATExportKind.Dod8),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0287008"),
                    new VATDocInfo(VATDocType.UtochRoz, "J0287105"),
                }),
    new VATKindInfo(VATKind.Individual, VATRes.VATKindIndividual,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "F0200114", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "F0200412", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "F0215205"),
                    new VATDocInfo(VATDocType.Dod3, "F0200510"),
                    new VATDocInfo(VATDocType.Dod4, "F0299806"),
                    new VATDocInfo(VATDocType.Dod5, "F0215105", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod6, "F0299305", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "F0215705"),
                    new VATDocInfo(VATDocType.Dod8, "F0215804", VATExportKind.Dod8),

                    new VATDocInfo(VATDocType.UtochRozSD, "F0217006"),
                    new VATDocInfo(VATDocType.UtochRoz, "F0217104"),

                    new VATDocInfo(VATDocType.Statement, "F0299705"),
                    new VATDocInfo(VATDocType.Acc, "F0215503")
                })
        };

        /// <summary>
        /// Данные line+документы для отображения в сетке связанных документов
        /// с 01.12.2014 до 31.01.2015
        /// </summary>
        public static readonly VATKindInfo[] VATS_01122014 = new[]
        {
            new VATKindInfo(VATKind.Main, VATRes.VATKindMain,
                new VATDocInfo[]
                {
                    new VATDocInfo(VATDocType.Declar, "J0200115", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0200513", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "J0215206"),
                    new VATDocInfo(VATDocType.Dod3, "J0200611"),
                    new VATDocInfo(VATDocType.Dod4, "J0299807"),
                    new VATDocInfo(VATDocType.Dod5, "J0215106", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod6, "J0299306", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0215706"),
                    new VATDocInfo(VATDocType.Dod8, "J0215805", VATExportKind.Dod8),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0217007"),
                    new VATDocInfo(VATDocType.UtochRoz, "J0217105"),

                    new VATDocInfo(VATDocType.Msg, "J0215605"),
                    new VATDocInfo(VATDocType.Statement, "J0299707"),
                    new VATDocInfo(VATDocType.Acc, "J0215504")
                }),

            new VATKindInfo(VATKind.Reduced,VATRes.VATKindReduced,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209007", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0209107", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0209206", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod9, "J0209306"),
                    new VATDocInfo(VATDocType.Dod6, "J0299006", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0290703"),

                    new VATDocInfo(VATDocType.Dod8, "J0290505", VATExportKind.Dod8),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0297007"),
                    new VATDocInfo(VATDocType.UtochRoz, "J0297105")
                }),
            new VATKindInfo(VATKind.Agricultural, VATRes.VATKindAgricultural,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209406", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0294106", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0294206", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod9, "J0294306"),
                    new VATDocInfo(VATDocType.Dod6, "J0294006", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0294603"),

                    new VATDocInfo(VATDocType.Dod8, "J0294505", VATExportKind.Dod8),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0294706"),
                    new VATDocInfo(VATDocType.UtochRoz, "J0294805")

                }),
            new VATKindInfo(VATKind.MilkMeat, VATRes.VATKindMilkMeat,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0200814", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0201113", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0285107", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod6, "J0299406", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0285703"),

                    new VATDocInfo(VATDocType.Dod8, "J0285405", VATExportKind.Dod8),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0287009"),
                    new VATDocInfo(VATDocType.UtochRoz, "J0287106"),
                }),
    new VATKindInfo(VATKind.Individual, VATRes.VATKindIndividual,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "F0200115", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "F0200413", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "F0215206"),
                    new VATDocInfo(VATDocType.Dod3, "F0200511"),
                    new VATDocInfo(VATDocType.Dod4, "F0299807"),
                    new VATDocInfo(VATDocType.Dod5, "F0215106", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod6, "F0299306", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "F0215706"),
                    new VATDocInfo(VATDocType.Dod8, "F0215805", VATExportKind.Dod8),

                    new VATDocInfo(VATDocType.UtochRozSD, "F0217007"),
                    new VATDocInfo(VATDocType.UtochRoz, "F0217105"),

                    new VATDocInfo(VATDocType.Statement, "F0299706"),
                    new VATDocInfo(VATDocType.Acc, "F0215504")
                })
        };

        /// <summary>
        /// Данные line+документы для отображения в сетке связанных документов
        /// с 01.02.2015 до 31.12.2015
        /// </summary>
        public static readonly VATKindInfo[] VATS_01022015 = new[]
        {
            new VATKindInfo(VATKind.Main, VATRes.VATKindMain,
                new VATDocInfo[]{
                     new VATDocInfo(VATDocType.Declar, "J0200116", VATExportKind.MainDoc),
                     new VATDocInfo(VATDocType.Dod1, "J0200514", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "J0215207"),
                    new VATDocInfo(VATDocType.Dod3, "J0200612"),
                    new VATDocInfo(VATDocType.Dod4, "J0299808"),
                    new VATDocInfo(VATDocType.Dod5, "J0215107", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod6, "J0299307", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0215707"),
                    new VATDocInfo(VATDocType.Dod8, "J0215806", VATExportKind.Dod8),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0217008"),
                    new VATDocInfo(VATDocType.UtochRoz, "J0217106"),

                    new VATDocInfo(VATDocType.Msg, "J0215606"),
                    new VATDocInfo(VATDocType.Statement, "J0299707")
                }
                ),

            new VATKindInfo(VATKind.Reduced,VATRes.VATKindReduced,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209008", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0209108", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0209207", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod9, "J0209307"),
                    new VATDocInfo(VATDocType.Dod6, "J0299007", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0290704"),

                    new VATDocInfo(VATDocType.Dod8, "J0290506", VATExportKind.Dod8),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0297008"),
                    new VATDocInfo(VATDocType.UtochRoz, "J0297106")
                }),
            new VATKindInfo(VATKind.Agricultural, VATRes.VATKindAgricultural,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209407", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0294107", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0294207", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod9, "J0294307"),
                    new VATDocInfo(VATDocType.Dod6, "J0294007", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0294604"),

                    new VATDocInfo(VATDocType.Dod8, "J0294506", VATExportKind.Dod8),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0294707"),
                    new VATDocInfo(VATDocType.UtochRoz, "J0294806")

                }),
    new VATKindInfo(VATKind.Individual, VATRes.VATKindIndividual,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "F0200116", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "F0200414", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "F0215207"),
                    new VATDocInfo(VATDocType.Dod3, "F0200512"),
                    new VATDocInfo(VATDocType.Dod4, "F0299808"),
                    new VATDocInfo(VATDocType.Dod5, "F0215107", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod6, "F0299307", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "F0215707"),
                    new VATDocInfo(VATDocType.Dod8, "F0215806", VATExportKind.Dod8),

                    new VATDocInfo(VATDocType.UtochRozSD, "F0217008"),
                    new VATDocInfo(VATDocType.UtochRoz, "F0217106"),

                    new VATDocInfo(VATDocType.Statement, "F0299707")
                    })
        };


        /// <summary>
        /// Данные line+документы для отображения в сетке связанных документов
        /// </summary>
        public static readonly VATKindInfo[] VATS_01012016 = new[]
        {
            new VATKindInfo(VATKind.Main, VATRes.VATKindMain,
                new VATDocInfo[]
                {
                   new VATDocInfo(VATDocType.Declar, "J0200117", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0200515", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "J0215208"),
                    new VATDocInfo(VATDocType.Dod3, "J0200613"),
                    new VATDocInfo(VATDocType.Dod4, "J0299809"),
                    new VATDocInfo(VATDocType.Dod5, "J0215108", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod6, "J0299308", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0215708"),
                    new VATDocInfo(VATDocType.Dod8, "J0215807", VATExportKind.Dod8),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0217009"),

                    new VATDocInfo(VATDocType.Msg, "J0215607"),
                    new VATDocInfo(VATDocType.Statement, "J0299708")
                }
                ),

            new VATKindInfo(VATKind.Reduced,VATRes.VATKindReduced,
                new VATDocInfo[]{
                     new VATDocInfo(VATDocType.Declar, "J0209009", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0209109", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0209208", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod9, "J0209308"),
                    new VATDocInfo(VATDocType.Dod6, "J0299008", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0290705"),

                    new VATDocInfo(VATDocType.Dod8, "J0290507", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.Dod10, "J0290801"),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0297009")
                }),
            new VATKindInfo(VATKind.Agricultural, VATRes.VATKindAgricultural,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209408", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0294108", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0294208", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod9, "J0294308"),
                    new VATDocInfo(VATDocType.Dod6, "J0294008", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0294605"),

                    new VATDocInfo(VATDocType.Dod8, "J0294507", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.Dod9, "J0294401"),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0294708")

                }),
    new VATKindInfo(VATKind.Individual, VATRes.VATKindIndividual,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "F0200117", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "F0200415", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "F0215208"),
                    new VATDocInfo(VATDocType.Dod3, "F0200513"),
                    new VATDocInfo(VATDocType.Dod4, "F0299809"),
                    new VATDocInfo(VATDocType.Dod5, "F0215108", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod6, "F0299308", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "F0215708"),
                    new VATDocInfo(VATDocType.Dod8, "F0215807", VATExportKind.Dod8),

                    new VATDocInfo(VATDocType.UtochRozSD, "F0217009"),

                    new VATDocInfo(VATDocType.Statement, "F0299708")
                    })
        };

        /// <summary>
        /// Данные line+документы для отображения в сетке связанных документов
        /// </summary>
        public static readonly VATKindInfo[] VATS_01082016 = new[]
        {
            new VATKindInfo(VATKind.Main, VATRes.VATKindMain,
                new VATDocInfo[]
                {
                   new VATDocInfo(VATDocType.Declar, "J0200118", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0200516", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "J0215209"),
                    new VATDocInfo(VATDocType.Dod3, "J0200614"),
                    new VATDocInfo(VATDocType.Dod4, "J0299810"),
                    new VATDocInfo(VATDocType.Dod5, "J0215109", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod6, "J0299309", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0215709"),
                    new VATDocInfo(VATDocType.Dod8, "J0215808", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.UtochRozSD, "J0217010")
                }
                ),

            new VATKindInfo(VATKind.Reduced,VATRes.VATKindReduced,
                new VATDocInfo[]{
                   new VATDocInfo(VATDocType.Declar, "J0209010", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0209110", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0209209", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod9, "J0209309"),
                    new VATDocInfo(VATDocType.Dod6, "J0299009", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0290706"),

                    new VATDocInfo(VATDocType.Dod8, "J0290508", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.Dod10, "J0290802"),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0297010")
                }),
            new VATKindInfo(VATKind.Agricultural, VATRes.VATKindAgricultural,
                new VATDocInfo[]{
                      new VATDocInfo(VATDocType.Declar, "J0209409", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0294109", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0294209", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod9, "J0294309"),
                    new VATDocInfo(VATDocType.Dod6, "J0294009", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0294606"),

                    new VATDocInfo(VATDocType.Dod8, "J0294508", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.Dod9, "J0294402"),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0294709")
                }),
    new VATKindInfo(VATKind.Individual, VATRes.VATKindIndividual,
                new VATDocInfo[]{
                     new VATDocInfo(VATDocType.Declar, "F0200118", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "F0200416", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "F0215209"),
                    new VATDocInfo(VATDocType.Dod3, "F0200514"),
                    new VATDocInfo(VATDocType.Dod4, "F0299810"),
                    new VATDocInfo(VATDocType.Dod5, "F0215109", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod6, "F0299309", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "F0215709"),
                    new VATDocInfo(VATDocType.Dod8, "F0215808", VATExportKind.Dod8),
                   new VATDocInfo(VATDocType.UtochRozSD, "F0217010")
                    })
        };

        /// <summary>
        /// Данные line+документы для отображения в сетке связанных документов
        /// с 01.03.2017 до 30.11.2017
        /// </summary>
        public static readonly VATKindInfo[] VATS_01032017 = new VATKindInfo[]{
            new VATKindInfo(VATKind.Main, VATRes.VATKindMain,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0200119", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0200519", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "J0215219"),
                    new VATDocInfo(VATDocType.Dod3, "J0200619"),
                    new VATDocInfo(VATDocType.Dod4, "J0299819"),
                    new VATDocInfo(VATDocType.Dod5, "J0215119", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod6, "J0299319", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0215719"),
                    new VATDocInfo(VATDocType.Dod8, "J0215819", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.Dod9, "J0215319"),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0217019")
                }
                ),

            new VATKindInfo(VATKind.Reduced,VATRes.VATKindReduced,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209010", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0209110", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0209209", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod9, "J0209309"),
                    new VATDocInfo(VATDocType.Dod6, "J0299009", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0290706"),

                    new VATDocInfo(VATDocType.Dod8, "J0290508", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.Dod10, "J0290802"),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0297010")
                }),
            new VATKindInfo(VATKind.Agricultural, VATRes.VATKindAgricultural,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209409", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0294109", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0294209", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod9, "J0294309"),
                    new VATDocInfo(VATDocType.Dod6, "J0294009", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0294606"),

                    new VATDocInfo(VATDocType.Dod8, "J0294508", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.Dod9, "J0294402"),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0294709")
                }),
    new VATKindInfo(VATKind.Individual, VATRes.VATKindIndividual,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "F0200119", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "F0200419", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "F0215219"),
                    new VATDocInfo(VATDocType.Dod3, "F0200519"),
                    new VATDocInfo(VATDocType.Dod4, "F0299819"),
                    new VATDocInfo(VATDocType.Dod5, "F0215119", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod6, "F0299319", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "F0215719"),
                    new VATDocInfo(VATDocType.Dod8, "F0215819", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.Dod9, "F0215319"),
                    new VATDocInfo(VATDocType.UtochRozSD, "F0217019")
                    })
        };

        /// <summary>
        /// Данные line+документы для отображения в сетке связанных документов
        /// </summary>
        public static readonly VATKindInfo[] VATS_01062018 = new VATKindInfo[]{
            new VATKindInfo(VATKind.Main, VATRes.VATKindMain,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0200120", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0200520", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "J0215220"),
                    new VATDocInfo(VATDocType.Dod3, "J0200620"),
                    new VATDocInfo(VATDocType.Dod4, "J0299820"),
                    new VATDocInfo(VATDocType.Dod5, "J0215120", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod6, "J0299320", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0215720"),
                    new VATDocInfo(VATDocType.Dod8, "J0215820", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.Dod9, "J0215320"),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0217020")
                }
                ),

            new VATKindInfo(VATKind.Reduced,VATRes.VATKindReduced,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209010", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0209110", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0209209", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod9, "J0209309"),
                    new VATDocInfo(VATDocType.Dod6, "J0299009", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0290706"),

                    new VATDocInfo(VATDocType.Dod8, "J0290508", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.Dod10, "J0290802"),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0297010")
                }),
            new VATKindInfo(VATKind.Agricultural, VATRes.VATKindAgricultural,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209409", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0294109", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0294209", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod9, "J0294309"),
                    new VATDocInfo(VATDocType.Dod6, "J0294009", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0294606"),

                    new VATDocInfo(VATDocType.Dod8, "J0294508", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.Dod9, "J0294402"),

                    new VATDocInfo(VATDocType.UtochRozSD, "J0294709")
                }),
    new VATKindInfo(VATKind.Individual, VATRes.VATKindIndividual,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "F0200120", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "F0200420", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "F0215220"),
                    new VATDocInfo(VATDocType.Dod3, "F0200520"),
                    new VATDocInfo(VATDocType.Dod4, "F0299820"),
                    new VATDocInfo(VATDocType.Dod5, "F0215120", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod6, "F0299320", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "F0215720"),
                    new VATDocInfo(VATDocType.Dod8, "F0215820", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.Dod9, "F0215320"),
                    new VATDocInfo(VATDocType.UtochRozSD, "F0217020")
                    })
        };

        /// <summary>
        /// Данные line+документы для отображения в сетке связанных документов
        /// 01.01.2020
        /// </summary>
        public static readonly VATKindInfo[] VATS_01012020 = new VATKindInfo[]{
            new VATKindInfo(VATKind.Main, VATRes.VATKindMain,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0200121", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0200521", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "J0215221"),
                    new VATDocInfo(VATDocType.Dod3, "J0200621"),
                    new VATDocInfo(VATDocType.Dod4, "J0299821"),
                    new VATDocInfo(VATDocType.Dod5, "J0215121", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod6, "J0299321", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0215721"),
                    new VATDocInfo(VATDocType.Dod8, "J0215821", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.Dod9, "J0215321"),
                    new VATDocInfo(VATDocType.UtochRozSD, "J0217021")
                }),
            new VATKindInfo(VATKind.Reduced, VATRes.VATKindReduced,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209010", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0209110", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0209209", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod9, "J0209309"),
                    new VATDocInfo(VATDocType.Dod6, "J0299009", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0290706"),
                    new VATDocInfo(VATDocType.Dod8, "J0290508", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.Dod10, "J0290802"),
                    new VATDocInfo(VATDocType.UtochRozSD, "J0297010")
                }),
            new VATKindInfo(VATKind.Agricultural, VATRes.VATKindAgricultural,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209409", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0294109", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0294209", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod9, "J0294309"),
                    new VATDocInfo(VATDocType.Dod6, "J0294009", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0294606"),
                    new VATDocInfo(VATDocType.Dod8, "J0294508", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.Dod9, "J0294402"),
                    new VATDocInfo(VATDocType.UtochRozSD, "J0294709")
                }),
            new VATKindInfo(VATKind.Individual, VATRes.VATKindIndividual,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "F0200121", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "F0200421", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "F0215221"),
                    new VATDocInfo(VATDocType.Dod3, "F0200521"),
                    new VATDocInfo(VATDocType.Dod4, "F0299821"),
                    new VATDocInfo(VATDocType.Dod5, "F0215121", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod6, "F0299321", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "F0215721"),
                    new VATDocInfo(VATDocType.Dod8, "F0215821", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.Dod9, "F0215321"),
                    new VATDocInfo(VATDocType.UtochRozSD, "F0217021")
                })
        };

        /// <summary>
        /// Данные line+документы для отображения в сетке связанных документов
        /// 01.03.2021
        /// </summary>
        public static readonly VATKindInfo[] VATS_01032021 = new VATKindInfo[]{

            new VATKindInfo(VATKind.Main, VATRes.VATKindMain,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0200123", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0200523", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "J0215223"),
                    new VATDocInfo(VATDocType.Dod3, "J0200623"),
                    new VATDocInfo(VATDocType.Dod4, "J0299823"),
                    new VATDocInfo(VATDocType.Dod6, "J0299323", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0215723"),
                    new VATDocInfo(VATDocType.Dod8, "J0215823", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.UtochRozSD, "J0217023")
                }),
            new VATKindInfo(VATKind.Reduced, VATRes.VATKindReduced,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209010", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0209110", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0209209", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod9, "J0209309"),
                    new VATDocInfo(VATDocType.Dod6, "J0299009", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0290706"),
                    new VATDocInfo(VATDocType.Dod8, "J0290508", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.Dod10, "J0290802"),
                    new VATDocInfo(VATDocType.UtochRozSD, "J0297010")
                }),
            new VATKindInfo(VATKind.Agricultural, VATRes.VATKindAgricultural,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209409", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0294109", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0294209", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod9, "J0294309"),
                    new VATDocInfo(VATDocType.Dod6, "J0294009", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0294606"),
                    new VATDocInfo(VATDocType.Dod8, "J0294508", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.Dod9, "J0294402"),
                    new VATDocInfo(VATDocType.UtochRozSD, "J0294709")
                }),
            new VATKindInfo(VATKind.Individual, VATRes.VATKindIndividual,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "F0200123", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "F0200423", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "F0215223"),
                    new VATDocInfo(VATDocType.Dod3, "F0200523"),
                    new VATDocInfo(VATDocType.Dod4, "F0299823"),
                    new VATDocInfo(VATDocType.Dod6, "F0299323", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "F0215723"),
                    new VATDocInfo(VATDocType.Dod8, "F0215823", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.UtochRozSD, "F0217023")
                })
        };

        /// <summary>
        /// Данные line+документы для отображения в сетке связанных документов
        /// 01.05.2023
        /// </summary>
        public static readonly VATKindInfo[] VATS_01052023 = new VATKindInfo[]{
            new VATKindInfo(VATKind.Main, VATRes.VATKindMain,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0200124", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0200524", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "J0215224"),
                    new VATDocInfo(VATDocType.Dod3, "J0200624"),
                    new VATDocInfo(VATDocType.Dod4, "J0299824"),
                    new VATDocInfo(VATDocType.Dod6, "J0299324", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0215724"),
                    new VATDocInfo(VATDocType.Dod8, "J0215824", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.UtochRozSD, "J0217024")
                }),
            new VATKindInfo(VATKind.Reduced, VATRes.VATKindReduced,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209010", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0209110", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0209209", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod9, "J0209309"),
                    new VATDocInfo(VATDocType.Dod6, "J0299009", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0290706"),
                    new VATDocInfo(VATDocType.Dod8, "J0290508", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.Dod10, "J0290802"),
                    new VATDocInfo(VATDocType.UtochRozSD, "J0297010")
                }),
            new VATKindInfo(VATKind.Agricultural, VATRes.VATKindAgricultural,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209409", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0294109", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0294209", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod9, "J0294309"),
                    new VATDocInfo(VATDocType.Dod6, "J0294009", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0294606"),
                    new VATDocInfo(VATDocType.Dod8, "J0294508", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.Dod9, "J0294402"),
                    new VATDocInfo(VATDocType.UtochRozSD, "J0294709")
                }),
            new VATKindInfo(VATKind.Individual, VATRes.VATKindIndividual,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "F0200124", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "F0200424", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "F0215224"),
                    new VATDocInfo(VATDocType.Dod3, "F0200524"),
                    new VATDocInfo(VATDocType.Dod4, "F0299824"),
                    new VATDocInfo(VATDocType.Dod6, "F0299324", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "F0215724"),
                    new VATDocInfo(VATDocType.Dod8, "F0215824", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.UtochRozSD, "F0217024")
                })
        };

        /// <summary>
        /// Данные line+документы для отображения в сетке связанных документов
        /// 01.08.2023
        /// </summary>
        public static readonly VATKindInfo[] VATS_01082023 = new VATKindInfo[]{
            new VATKindInfo(VATKind.Main, VATRes.VATKindMain,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0200125", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0200525", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "J0215225"),
                    new VATDocInfo(VATDocType.Dod3, "J0200625"),
                    new VATDocInfo(VATDocType.Dod4, "J0299825"),
                    new VATDocInfo(VATDocType.Dod6, "J0299325", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0215725"),
                    new VATDocInfo(VATDocType.Dod8, "J0215825", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.UtochRozSD, "J0217025")
                }),
            new VATKindInfo(VATKind.Reduced, VATRes.VATKindReduced,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209010", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0209110", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0209209", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod9, "J0209309"),
                    new VATDocInfo(VATDocType.Dod6, "J0299009", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0290706"),
                    new VATDocInfo(VATDocType.Dod8, "J0290508", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.Dod10, "J0290802"),
                    new VATDocInfo(VATDocType.UtochRozSD, "J0297010")
                }),
            new VATKindInfo(VATKind.Agricultural, VATRes.VATKindAgricultural,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209409", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0294109", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0294209", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod9, "J0294309"),
                    new VATDocInfo(VATDocType.Dod6, "J0294009", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0294606"),
                    new VATDocInfo(VATDocType.Dod8, "J0294508", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.Dod9, "J0294402"),
                    new VATDocInfo(VATDocType.UtochRozSD, "J0294709")
                }),
            new VATKindInfo(VATKind.Individual, VATRes.VATKindIndividual,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "F0200125", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "F0200425", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "F0215225"),
                    new VATDocInfo(VATDocType.Dod3, "F0200525"),
                    new VATDocInfo(VATDocType.Dod4, "F0299825"),
                    new VATDocInfo(VATDocType.Dod6, "F0299325", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "F0215725"),
                    new VATDocInfo(VATDocType.Dod8, "F0215825", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.UtochRozSD, "F0217025")
                })
        };

        
        /// <summary>
        /// Данные line+документы для отображения в сетке связанных документов
        /// 01.11.2024
        /// </summary>
        public static readonly VATKindInfo[] VATS_01112024 = new VATKindInfo[]{
            new VATKindInfo(VATKind.Main, VATRes.VATKindMain,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0200126", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0200526", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "J0215226"),
                    new VATDocInfo(VATDocType.Dod3, "J0299826"),
                    new VATDocInfo(VATDocType.Dod4, "J0299326", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod5, "J0215726", VATExportKind.Dod5), 
                    new VATDocInfo(VATDocType.Dod6, "J0215826", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.UtochRozSD, "J0217026")
                }),
            new VATKindInfo(VATKind.Reduced, VATRes.VATKindReduced,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209010", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0209110", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0209209", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod9, "J0209309"),
                    new VATDocInfo(VATDocType.Dod6, "J0299009", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0290706"),
                    new VATDocInfo(VATDocType.Dod8, "J0290508", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.Dod10, "J0290802"),
                    new VATDocInfo(VATDocType.UtochRozSD, "J0297010")
                }),
            new VATKindInfo(VATKind.Agricultural, VATRes.VATKindAgricultural,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "J0209409", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "J0294109", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod5, "J0294209", VATExportKind.Dod5),
                    new VATDocInfo(VATDocType.Dod9, "J0294309"),
                    new VATDocInfo(VATDocType.Dod6, "J0294009", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod7, "J0294606"),
                    new VATDocInfo(VATDocType.Dod8, "J0294508", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.Dod9, "J0294402"),
                    new VATDocInfo(VATDocType.UtochRozSD, "J0294709")
                }),
            new VATKindInfo(VATKind.Individual, VATRes.VATKindIndividual,
                new VATDocInfo[]{
                    new VATDocInfo(VATDocType.Declar, "F0200126", VATExportKind.MainDoc),
                    new VATDocInfo(VATDocType.Dod1, "F0200426", VATExportKind.Dod1),
                    new VATDocInfo(VATDocType.Dod2, "F0215226"),
                    new VATDocInfo(VATDocType.Dod3, "F0299826"),
                    new VATDocInfo(VATDocType.Dod4, "F0299326", VATExportKind.Dod6),
                    new VATDocInfo(VATDocType.Dod5, "F0215726", VATExportKind.Dod5), 
                    new VATDocInfo(VATDocType.Dod6, "F0215826", VATExportKind.Dod8),
                    new VATDocInfo(VATDocType.UtochRozSD, "F0217026")
                })
        };
    }
}
