using System;

namespace ZvitInterface.RstCommon
{
	/// <summary>
	/// A filter condition of a register search: a column, its type, the comparison and the value;
	/// or raw expressions per query section. Alias marks a column of the joined card data.
	/// </summary>
	[Serializable]
	public class Condition
	{
		public string Name { get; set; }
		public Type DataType { get; set; }
		public ConditionType Type { get; set; }
		public object Value { get; set; }
		public FilterConditionLogicalOperator LogicalOperator { get; set; }
		public bool Alias { get; set; }
		public ConditionInSection[] SectionConditions { get; set; }
	}
}
