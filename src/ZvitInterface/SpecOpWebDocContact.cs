using System;
using System.Collections.Generic;
using DMF.Document;

namespace ZvitInterface
{
    /// <summary>
    /// A contact of the recipient to whom the link to a document is sent: e-mail and phone. An e-mail
    /// kept hidden has a GUID and is shown in its masked form.
    /// </summary>
    [Serializable]
    public class SpecOpWebDocContact
    {
        private static readonly char[] _Separators = { ',', ';', ' ' };

        public string EMail { get; set; }
        public string Phone { get; set; }
        public string EmailGuid { get; set; }
        public string EmailEncr { get; set; }

        /// <summary>
        /// The contacts the document names in its EMAIL field (one or more addresses) with the phone of its PHONE field.
        /// </summary>
        public static List<SpecOpWebDocContact> FormContactsFromDocument(VisualDocument doc)
        {
            var contacts = new List<SpecOpWebDocContact>();
            if (doc == null)
                return contacts;

            string phone = doc.GetStringValue("PHONE");
            string emails = doc.GetStringValue("EMAIL") ?? string.Empty;
            foreach (string email in emails.Split(_Separators, StringSplitOptions.RemoveEmptyEntries))
                contacts.Add(new SpecOpWebDocContact { EMail = email.Trim(), Phone = phone });

            if (contacts.Count == 0 && !string.IsNullOrWhiteSpace(phone))
                contacts.Add(new SpecOpWebDocContact { Phone = phone });
            return contacts;
        }
    }
}
