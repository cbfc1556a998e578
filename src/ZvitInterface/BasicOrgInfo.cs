using System;

namespace ZvitInterface
{
	/// <summary>
	/// Short description of an organisation; equal by code, so it can key a dictionary.
	/// </summary>
	[Serializable]
	public class BasicOrgInfo
	{
		public long Code { get; set; }
		public string EDRPOU { get; set; }
		public string DEPT { get; set; }
		public string Name { get; set; }

		public override bool Equals(object obj)
		{
			return obj is BasicOrgInfo other && other.Code == Code;
		}

		public override int GetHashCode()
		{
			return Code.GetHashCode();
		}
	}
}
