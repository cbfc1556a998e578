using System.Collections.Generic;
using System;
using ZvitInterface;

namespace ZvitServer
{
	public partial class Nakl
	{
		// Not written yet: each throws until it is.
		public bool IsZvitMOForm(string charCode) => throw new NotSupportedException();
	}
}
