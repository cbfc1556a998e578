/*
 * Caches, per user and form, whether a form template is read-only during processing.
 * IsFormReadOnly asks the repository and RTF services only on the first request for a key. It
 * keeps the answer in a static dictionary shared by all callers until ResetReadOnlyCache empties
 * it.
 */
using System.Collections.Generic;
using System.Text;
using ZvitInterface;
using ZvitInterface.RTFDoc;

namespace ZvitShared.Helpers
{
    public static class AccessChecksHelper
    {
        /// <summary>
        /// Lookups use FormAccessKey value equality, so two separately built keys with the same
        /// fields hit one entry.
        /// </summary>
        private static Dictionary<FormAccessKey, bool> _ReadOnlyBlanks = new Dictionary<FormAccessKey, bool>();

        public class FormAccessKey
        {
            public string CharCode;
            public bool IsNaklForm;
            public int IdUser;
            /// <summary>
            /// Jur is neither set by the constructor nor used by Equals or GetHashCode, so it has
            /// no effect on cache lookups.
            /// </summary>
            public bool Jur;

            public FormAccessKey(string charCode, bool isNaklForm, int idUser)
            {
                this.IsNaklForm = isNaklForm;
                this.CharCode = charCode;
                this.IdUser = idUser;
            }

            public override bool Equals(object obj)
            {
                FormAccessKey val = (FormAccessKey)obj;
                return IsNaklForm == val.IsNaklForm
                       && IdUser == val.IdUser
                       && string.Compare(CharCode, val.CharCode, System.StringComparison.Ordinal) == 0;
            }

            public override int GetHashCode()
            {
                // Builds a text such as "N@F01@5" for IsNaklForm true, char code F01 and user 5,
                // then hashes it; keys that Equals treats as equal always produce the same text.
                var val = new StringBuilder();
                if (this.IsNaklForm)
                {
                    val.Append('N');
                }
                if (this.CharCode != null)
                {
                    val.AppendFormat("@{0}", CharCode);
                }
                val.AppendFormat("@{0}", IdUser);
                return val.ToString().GetHashCode();
            }
        }

        /// <summary>
        /// Проверка прав доступа возможности редактирования бланка во время обработки
        /// </summary>
        public static bool IsFormReadOnly(string charCode, int idUser, bool isNaklForm)
        {
            bool flag;
            FormAccessKey wKey = new FormAccessKey(charCode, isNaklForm, idUser);
            if (!_ReadOnlyBlanks.TryGetValue(wKey, out flag))
            {
                // isNaklForm only separates cache entries; the check itself receives the user, the
                // char code and the options looked up from the form code.
                NaklOpt naklOpt = NaklFunction.GetNaklOpt(ObjHelper.GetReps.GetFormCodeByCHARCODE(charCode));
                flag = ObjHelper.GetRTFs.CheckIsTemplateReadOnly(idUser, charCode, naklOpt);
                _ReadOnlyBlanks.Add(wKey, flag);
            }
            return flag;
        }

        public static void ResetReadOnlyCache()
        {
            _ReadOnlyBlanks.Clear();
        }
    }
}
