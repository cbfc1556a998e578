/*
 * Keeps a sorted list of CertSk entries and answers lookups by serial, signing state, appointment
 * and signer code. Every adding path rejects entries flagged CreatedAsCryptKey: the constructor
 * skips them and Put throws. Each adding path also uses BinarySearch against the default CertSk
 * ordering to drop duplicates, so the list is re-sorted after each insert. Most changes build a
 * new list and then swap the _Cache reference. Lookups chain the private filters, and the public
 * Get methods return the first survivor in sort order or null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ZvitInterface;


namespace ZvitShared.Mechanics
{
    public class SharedKeysCache : IEnumerable
    {
        /// <summary>
        /// Kept sorted by CertSk's default comparison so BinarySearch can detect duplicates; every
        /// mutator except RemoveBySerial replaces this reference rather than editing the list.
        /// </summary>
        private List<CertSk> _Cache = new List<CertSk>();

        public SharedKeysCache() { }

        /// <summary>
        /// A null sequence leaves the cache empty, and crypt-key entries are skipped here without
        /// an exception, unlike in Put.
        /// </summary>
        public SharedKeysCache(IEnumerable<CertSk> certs)
        {
            if (certs == null) return;

            foreach (var ks in certs)
            {
                if ((!ks.CreatedAsCryptKey) && (_Cache.BinarySearch(ks) < 0))
                {
                    _Cache.Add(ks);
                    // Sorting after every insert keeps the next BinarySearch in the loop valid;
                    // without it, later duplicates could slip past.
                    _Cache.Sort();
                }
            }
        }

        /// <summary>
        /// Enumerates the list held at the moment of the call; later Put or Clear calls swap in a
        /// new list, so they do not alter an enumeration already running.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return _Cache.GetEnumerator();
        }

        public void Put(CertSk certSk)
        {
            if (certSk.CreatedAsCryptKey)
                throw new InvalidOperationException("Key of the current type can't be saved in the cache as having inappropriate information");

            // Working on a copy and assigning it only at the end leaves any enumeration over the
            // old list undisturbed.
            List<CertSk> temp = new List<CertSk>(_Cache);

            if (temp.BinarySearch(certSk) >= 0) return; // This cetificate is in the cache already

            temp.Add(certSk);
            temp.Sort();

            _Cache = temp;
        }

        /// <summary>
        /// The copy is assigned only after the loop, so one crypt key anywhere in certSkList throws
        /// and leaves _Cache unchanged, even for entries before it. Duplicates within certSkList
        /// itself are dropped too, because each insert is followed by a sort.
        /// </summary>
        public void Put(List<CertSk> certSkList)
        {
            List<CertSk> temp = new List<CertSk>();
            temp.AddRange(_Cache);

            foreach (var sk in certSkList)
            {
                if (sk.CreatedAsCryptKey)
                    throw new InvalidOperationException("Key of the current type can't be saved in the cache as having inappropriate information");

                if (temp.BinarySearch(sk) < 0)
                {
                    temp.Add(sk);
                    temp.Sort();
                }
            }

            temp.Sort();

            _Cache = temp;
        }

        /// <summary>
        /// Removes every Sessional entry from a copy. Walking from the last index means RemoveAt
        /// never shifts an element that has not been checked yet.
        /// </summary>
        public void ClearTempKeys()
        {
            List<CertSk> temp = new List<CertSk>(_Cache);

            //--Обратный порядок элементов списка в этом и только в этом случае целенаправленно сделан.
            for (int i = temp.Count - 1; i >= 0; i--)
            {
                CertSk keyItem = temp[i];

                if (keyItem.Sessional)
                    temp.RemoveAt(i);
            }

            _Cache = temp;
        }

        public void ClearCache()
        {
            _Cache = new List<CertSk>();
        }

        /// <summary>
        /// Ignores appointment and signer; returns the first entry in sort order whose state passes
        /// FilterCertByDocSignState, or null.
        /// </summary>
        public CertSk Get(DocSignState signState)
        {
            List<CertSk> certList = FilterCertByDocSignState(_Cache, signState);

            return certList.Count > 0 ? certList[0] : null;
        }

        /// <summary>
        /// A null signers array means any signer. Calling with no signers at all passes an empty
        /// array, which matches nothing and returns null. Filters run by signer, then state, then
        /// appointment, returning early once nothing is left.
        /// </summary>
        public CertSk Get(DocSignState signState, CertAppointment app, params string[] signers)
        {
            List<CertSk> certList = new List<CertSk>();

            if (signers == null)
                certList.AddRange(_Cache);
            else
                certList.AddRange(FilterCertBySigner(_Cache, signers));

            if (certList.Count == 0) return null;

            certList = FilterCertByDocSignState(certList, signState);

            if (certList.Count == 0) return null;

            certList = FilterCertByAppointment(certList, app);

            return certList.Count > 0 ? certList[0] : null;
        }

        /// <summary>
        /// Filters the same way as the Get overload with signers, but returns every match; the
        /// result is an empty list rather than null when nothing matches.
        /// </summary>
        public List<CertSk> GetList(DocSignState signState, CertAppointment app, params string[] signers)
        {
            List<CertSk> certList = new List<CertSk>();

            if (signers == null)
                certList.AddRange(_Cache);
            else
                certList.AddRange(FilterCertBySigner(_Cache, signers));

            if (certList.Count == 0) return new List<CertSk>();

            certList = FilterCertByDocSignState(certList, signState);

            if (certList.Count == 0) return new List<CertSk>();

            certList = FilterCertByAppointment(certList, app);

            return certList.Count > 0 ? certList : new List<CertSk>();
        }

        public CertSk Get3(string serial, DocSignState signState, CertAppointment app)
        {
            // Serial could be 3 kinds of item: RNUOKPP, ZasID, Issuerid + sertificatenum.
            // We look if first 63 symbol are equal, because both ZasID and Issuerid + sertificatenum could be placed to db as GUID type

            List<CertSk> certList = FilterCertBySerial(_Cache, serial);
            // Returns null as soon as any filter leaves nothing; otherwise returns the first match
            // in sort order.
            if (certList.Count == 0) return null;

            certList = FilterCertByDocSignState(certList, signState);
            if (certList.Count == 0) return null;

            certList = FilterCertByAppointment(certList, app);
            if (certList.Count == 0) return null;

            return certList[0];
        }

        public CertSk Get(DocSignState signState, CertAppointment app)
        {
            List<CertSk> certList = FilterCertByDocSignState(_Cache, signState);

            if (certList.Count > 0)
            {
                certList = FilterCertByAppointment(certList, app);
                return certList.Count > 0 ? certList[0] : null;
            }

            return null;
        }

        /// <summary>
        /// With the default Undefined appointment, every serial match passes the appointment
        /// filter.
        /// </summary>
        public CertSk Get(string serial, CertAppointment app = CertAppointment.Undefined)
        {
            List<CertSk> certList = FilterCertBySerial(_Cache, serial);

            if (certList.Count > 0)
            {
                certList = FilterCertByAppointment(certList, app);
                return certList.Count > 0 ? certList[0] : null;
            }

            return null;
        }

        private List<CertSk> FilterCertBySerial(List<CertSk> certInfoList, string serial)
        {
            var certList = new List<CertSk>();

            foreach (var c in certInfoList)
            {
                // Example: a 70-character query and a 65-character cached serial match when their
                // first 63 characters are ordinally equal; if either is shorter than 63, the whole
                // strings must be equal.
                if (serial.Length >= 63 && c.Serial.Length >= 63 ? string.Compare(serial, 0, c.Serial, 0, 63, StringComparison.Ordinal) == 0 : string.Compare(serial, c.Serial, StringComparison.Ordinal) == 0)
                    certList.Add(c);
            }

            return certList;
        }

        private List<CertSk> FilterCertByDocSignState(List<CertSk> certInfoList, DocSignState signState)
        {
            // A negative state disables this filter and returns the input list itself, not a copy.
            if (signState < 0) return certInfoList;

            var certList = new List<CertSk>();
            bool signMethodIsTSP = (signState == DocSignState.SignedByKey) || (signState == DocSignState.SignedByOffice) || (signState == DocSignState.SignedByTSP);
            bool signMethodIsKey = (signState == DocSignState.SignedByKeyAndTSP) || (signState == DocSignState.Undefined);
            foreach (var c in certInfoList)
            {
                bool res = c.SignState == signState;
                // Besides exact matches, a cached SignedByKeyAndTSP entry serves requests for
                // SignedByKey, SignedByOffice or SignedByTSP. Cached SignedByKey, SignedByOffice
                // or SignedByTSP entries serve requests for SignedByKeyAndTSP or Undefined.
                // Example: asking for SignedByOffice keeps SignedByOffice and SignedByKeyAndTSP
                // entries.
                if (!res && ((c.SignState == DocSignState.SignedByKeyAndTSP && signMethodIsTSP) || ((c.SignState == DocSignState.SignedByKey || c.SignState == DocSignState.SignedByOffice || c.SignState == DocSignState.SignedByTSP) && signMethodIsKey)))
                    res = true;
                // The register gives the director's or the accountant's certificate for DirectorBookkeeper.
                if (!res && signState == DocSignState.DirectorBookkeeper && (c.SignState == DocSignState.Director || c.SignState == DocSignState.Accountant))
                    res = true;
                if (res)
                    certList.Add(c);
            }

            return certList;
        }

        private List<CertSk> FilterCertByAppointment(List<CertSk> certInfoList, CertAppointment app)
        {
            var certList = new List<CertSk>();

            foreach (var c in certInfoList)
            {
                // Undefined on either side acts as a wildcard: an Undefined request keeps
                // everything, and an entry with an Undefined appointment matches any request.
                if (app == CertAppointment.Undefined || app == c.CertAppointment || c.CertAppointment == CertAppointment.Undefined)
                    certList.Add(c);
            }

            return certList;
        }

        private List<CertSk> FilterCertBySigner(List<CertSk> certInfoList, string[] signers)
        {
            var certList = new List<CertSk>();

            foreach (var c in certInfoList)
            {
                foreach (var signer in signers)
                {
                    // Compares ordinally against CertDRFO; the break stops an entry from being
                    // added twice when several signers equal it.
                    if (string.Compare(signer, c.CertDRFO, StringComparison.Ordinal) == 0)
                    {
                        certList.Add(c);
                        break;
                    }
                }
            }

            return certList;
        }

        /// <summary>
        /// Returns one serial per entry in the cache's sort order, so two entries with the same
        /// serial yield it twice.
        /// </summary>
        public List<string> GetSerials()
        {
            List<string> res = new List<string>();

            foreach (var c in _Cache)
                res.Add(c.Serial);

            return res;
        }

        internal void RemoveKeysNotInList(List<string> allowedSerials)
        {
            // Sorts the caller's list in place, which BinarySearch requires; both calls use the
            // default string comparer, so the ordering and the lookup agree.
            allowedSerials.Sort();

            var res = new List<CertSk>(_Cache);

            // Iterates backwards over the copy so RemoveAt does not shift entries still to be
            // checked.
            for (int i = res.Count - 1; i >= 0; i--)
            {
                var c = res[i];
                if (allowedSerials.BinarySearch(c.Serial) < 0)
                    res.RemoveAt(i);
            }

            _Cache = res;
        }

        /// <summary>
        /// Removes only the first entry whose serial is exactly equal, and edits the current list
        /// in place instead of swapping it.
        /// </summary>
        internal void RemoveBySerial(string serial)
        {
            for (int i = 0; i < _Cache.Count; i++)
            {
                if (serial == _Cache[i].Serial)
                {
                    _Cache.RemoveAt(i);
                    break;
                }
            }
        }

        public int Count { get { return _Cache.Count; } }

        /// <summary>
        /// Returns a shallow copy: the caller can add or remove items without affecting the cache,
        /// but the CertSk objects are shared.
        /// </summary>
        public List<CertSk> ToList()
        {
            var temp = new List<CertSk>();

            temp.AddRange(_Cache);

            return temp;
        }
    }
}
