/*
 * Holds the conditions of a register search as one serializable list.
 */
using System;
using System.Collections.Generic;

namespace ZvitInterface.RstCommon
{
	[Serializable]
	public class ConditionsCollection : List<Condition>
	{
	}
}
