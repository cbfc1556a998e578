/*
 * Names the partner fields that PartnerInfo keeps in its FieldValues dictionary and reads back
 * through its indexer.
 */
namespace ZvitInterface
{
    /// <summary>
    /// Fields of PartnerInfo, read and written through its indexer.
    /// </summary>
    public enum PartnerField
    {
        ADR_UR = 0,
        Address = 1,
        AddressName = 2,
        AttrKTTG = 3,
        BankMfo = 4,
        BankName = 5,
        CD = 6,
        Dept = 7,
        EDRPOU = 8,
        FULLADDR = 9,
        FullName = 10,
        /// <summary>
        /// The numbers skip 11, 14, 16, 17 and 23, so the values are not a dense 0..N range and
        /// cannot serve as array indexes.
        /// </summary>
        IndTaxNum = 12,
        LONGNAME = 13,
        Name = 15,
        PartnerAddr = 18,
        PartnerName = 19,
        Phone = 20,
        RecipientPersonType = 21,
        RecipientType = 22,
        ShortName = 24,
        TEL = 25,
        TaxType = 26
    }
}
