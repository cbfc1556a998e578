// Part of the report renderer stand-in: the items changed since the last layout.
using System.Collections.Generic;

namespace DMF.DocEngine
{
	public class ChangedItemList : List<string>
	{
	}
}
