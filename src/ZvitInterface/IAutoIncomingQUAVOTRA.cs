namespace ZvitInterface
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Automatic processing of incoming documents by the QUAVOTRA rules.
	/// </summary>
	public interface IAutoIncomingQUAVOTRA
	{
		bool? FindOutgoing(long firmCode, long cardCode, AutoIncomingQUAVOTRARule rule);
		void GetDoneTagName(long firmCode, ref int doneTag, ref int errorTag);
		List<long> GetIncomingDocs(long firmCode, DateTime? dateBeg, DateTime? dateEnd, List<long> formCodes, AutoIncomingQUAVOTRARule rule);
	}
}
