namespace ZvitInterface.Nakl
{
	/// <summary>
	/// The replacement rules of an imported tax invoice: the packet data that came with it (the
	/// fields provided in place of the document's own, receipts, attachments).
	/// </summary>
	public static class ReplacementRules
	{
		/// <summary>
		/// Stores the packet data with the card the import created. An archived duplicate has no
		/// card of its own, so nothing is stored for it.
		/// </summary>
		public static void SavePacketData(NaklPacketData packetData, ZDocImpItem impItem, bool archivedDuplicate)
		{
			if (packetData == null || impItem == null || archivedDuplicate || impItem.pImpFilesCardCode <= 0)
				return;
			ObjHelper.GetNakl.SaveNaklDataPacket(impItem.pImpFilesCardCode, packetData);
			impItem.PacketSaved = true;
		}
	}
}
