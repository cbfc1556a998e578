/*
 * Lists the parts a reporting form can have; ZTemplateImplData keeps one as a plain int in its
 * FormPart property.
 */
namespace ZvitInterface
{
    /// <summary>
    /// Part of a reporting form.
    /// </summary>
    public enum ZFormPart
    {
        None = 0,
        NotDefined = 1,
        Unknown = 2,
        DOCSS__KPSB = 4,
        DPS = 5,
        DUDoc900208 = 6,
        Envelope = 8,
        Firms = 9,
        First = 10,
        Fns = 11,
        FormPart0 = 12,
        GOVQRY_PARENT = 13,
        Kvt = 14,
        KvtExt = 15,
        MAIN = 16,
        MOContrPayProtoc = 17,
        Protoc = 18,
        Signature = 19,
        Z133GProtoc = 21,
        Z133IPProtoc = 22,
        Z134GProtoc = 23,
        /// <summary>
        /// Numbers jump from 23 to 49, so a stored int converts back only to these exact values.
        /// </summary>
        UDPERO = 49,
        DOCSS = 50,
        DeclarationNBU = 51,
        Z134IPProtoc = 52
    }
}
