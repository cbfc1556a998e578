/*
 * Result codes of a block operation, stored as int with explicit values.
 */
namespace ZvitShared.Services {
    public enum TZpBlockResult : int {
        /// <summary>
        /// Only ZPBR_OK is zero; the other thirteen members take the values 1 to 13.
        /// </summary>
        ZPBR_OK = 0,
        ZPBR_NOEDRPOU = 1,
        ZPBR_NORCVEDRPOU = 2,
        ZPBR_NOFILENAME = 3,
        ZPBR_NOANSWERID = 4,
        ZPBR_NOREQDCTP = 5,
        ZPBR_SINGERR = 6,
        ZPBR_REMSIGNERR = 7,
        ZPBR_CRYPTERR = 8,
        ZPBR_DECRYPTERR = 9,
        ZPBR_NOPOSTSIGN = 10,
        ZPBR_NOTRANSPORTABLE = 11,
        ZPBR_REMSTAMPERR = 12,
        ZPBR_REMUNPACKERR = 13
    };
}
