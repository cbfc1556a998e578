using System;
using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// Progress of one server-side operation (see Progress.GetProgressParam).
	/// </summary>
	[Serializable]
	public class ProgressParam : IProgressParam
	{
		public ProgressParam(long id)
		{
			Id = id;
		}

		public long Id { get; }
		public int ProgressMax { get; set; }
		public int ProgressCur { get; set; }
		public int ProgressCur2 { get; set; }
		public bool StopProcess { get; set; }
	}
}
