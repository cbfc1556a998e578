/*
 * Declares reads of card history: CARD tables for a card, its archive identifier, send statuses
 * through ref ints, and IsCardHistory, whose out flag tells whether the card is an RD card.
 */
namespace ZvitInterface
{
	using ZvitData;

	/// <summary>
	/// The history (archive) of document cards.
	/// </summary>
	public interface IRDHistory
	{
		string GetARCH_IDENTForDocument(long cardCode);
		RepDS.CARDDataTable GetCard_History(long cardCode);
		void GetNaklSendStatuses(long cardCode, long formCode, ref int operType, ref int status);
		RepDS.CARDDataTable GetRDCard_History(long cardCode);
		bool IsCardHistory(long cardCode, out bool isRDCard);
	}
}
