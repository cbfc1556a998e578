using System;

namespace ZvitInterface
{
	/// <summary>Resources that users lock while they work on them.</summary>
	public static class BlockedResource
	{
		/// <summary>A document to lock (or found locked by someone else).</summary>
		[Serializable]
		public class BlockDocResource
		{
			public BlockDocResource(long cardCode, string docName, DateTime docDate, EPeriodType periodType)
			{
				CardCode = cardCode;
				DocName = docName;
				DocDate = docDate;
				PeriodType = periodType;
			}

			public long CardCode { get; }
			public string DocName { get; }
			public DateTime DocDate { get; }
			public EPeriodType PeriodType { get; }
		}
	}
}
