/*
 * A serializable connection description that holds only a name.
 */
using System;

namespace DMF.Transport
{
	[Serializable]
	public class ConnectionInfo
	{
		public string Name { get; set; }
	}
}
