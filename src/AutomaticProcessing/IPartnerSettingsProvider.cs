/*
 * Exposes two read-write flags for partner sending: EDK-checked-only sending and replacing partner
 * data with EDK data.
 */
namespace ZvitShared.AutomaticProcessing
{
    public interface IPartnerSettingsProvider
    {
        bool SendEDKCheckedOnly { get; set; }
        bool ReplacePartnerWithEDKData { get; set; }
    }
}
