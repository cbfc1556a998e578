using System;

namespace ZvitInterface.RstCommon
{
	/// <summary>A condition given as a raw SQL expression for one section (part) of the register query.</summary>
	[Serializable]
	public class ConditionInSection
	{
		public string Section { get; set; }
		public string RawExpression { get; set; }
	}
}
