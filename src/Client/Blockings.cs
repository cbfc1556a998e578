using System;
using System.Collections.Generic;

namespace ZvitShared.Client
{
	/// <summary>
	/// Organisation-wide blockings of a kind of work (e.g. import) that hold for a lifetime unless
	/// extended, so that a blocking its owner forgot to release expires by itself.
	/// </summary>
	public static class Blockings
	{
		public enum BlockingKind
		{
			Import
		}

		private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);
		private static readonly Dictionary<(long, BlockingKind), DateTime> _Expiry = new Dictionary<(long, BlockingKind), DateTime>();

		public static void ExtendLifetime(long idOrg, BlockingKind kind)
		{
			lock (_Expiry)
			{
				RemoveExpired();
				_Expiry[(idOrg, kind)] = DateTime.Now + Lifetime;
			}
		}

		/// <summary>The organisation's work of the kind is blocked (extended and not yet released or expired).</summary>
		public static bool IsBlocked(long idOrg, BlockingKind kind)
		{
			lock (_Expiry)
			{
				RemoveExpired();
				return _Expiry.ContainsKey((idOrg, kind));
			}
		}

		public static void ReleaseBlocking(long idOrg, BlockingKind kind)
		{
			lock (_Expiry)
			{
				_Expiry.Remove((idOrg, kind));
			}
		}

		private static void RemoveExpired()
		{
			var now = DateTime.Now;
			var expired = new List<(long, BlockingKind)>();
			foreach (var pair in _Expiry)
			{
				if (pair.Value <= now)
					expired.Add(pair.Key);
			}
			foreach (var key in expired)
				_Expiry.Remove(key);
		}
	}
}
