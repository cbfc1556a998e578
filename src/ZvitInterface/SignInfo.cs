using System;

namespace ZvitInterface
{
    /// <summary>
    /// One step of a document's signing queue: the signer role, the tax numbers of the persons allowed
    /// to sign it, and the options of the sign set the step comes from.
    /// </summary>
    [Serializable]
    public class SignInfo : ICloneable, IComparable<SignInfo>
    {
        public SignInfo(DocSignState signState)
        {
            SignState = signState;
        }

        public SignInfo(DocSignState signState, string[] signers) : this(signState)
        {
            Signers = signers;
        }

        public DocSignState SignState { get; set; }
        /// <summary>Tax numbers (DRFO) of the allowed signers; null or empty: anyone with the role.</summary>
        public string[] Signers { get; set; }
        /// <summary>Name of the step as the sign set calls it.</summary>
        public string Name { get; set; }
        /// <summary>Notify the next signer by e-mail.</summary>
        public bool SendEmail { get; set; }
        /// <summary>The step is never done by automatic processing.</summary>
        public bool DisableAutoProc { get; set; }
        /// <summary>After this step the next status of the sign set is saved.</summary>
        public bool SaveNextStt { get; set; }
        public SignSettingsItem SettingsItem { get; set; }

        public object Clone()
        {
            var copy = (SignInfo)MemberwiseClone();
            copy.Signers = (string[])Signers?.Clone();
            return copy;
        }

        /// <summary>Orders steps by role, then by their allowed signers.</summary>
        public int CompareTo(SignInfo other)
        {
            if (other == null)
                return 1;
            int res = SignState.CompareTo(other.SignState);
            return res != 0 ? res : string.CompareOrdinal(string.Join(",", Signers ?? new string[0]), string.Join(",", other.Signers ?? new string[0]));
        }

        /// <summary>The word put before a signer's name in lists of signers.</summary>
        public static string GetStatePfx(DocSignState signState)
        {
            switch (signState)
            {
                case DocSignState.Visa:
                    return "Віза: ";
                case DocSignState.Stamp:
                    return "Печатка: ";
                case DocSignState.Agree:
                case DocSignState.MakeAgree:
                    return "Погодження: ";
                default:
                    return "Підпис: ";
            }
        }
    }
}
