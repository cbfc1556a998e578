/*
 * Checks that document locks are exclusive and tied to an action: a second lock request for the
 * same card returns it as blocked. A send-processing subclass then sees the card as blocked for
 * "Send" but not for "Print", and sees it free again once the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitShared.AutomaticProcessing.Processors;

namespace ZvitShared.Tests
{
	/// <summary>
	/// Documents locked by one sending pass are skipped by another until the lock is released.
	/// </summary>
	public class LocksTests : DatabaseTest
	{
		private class Sender : PrimarySendToContProcItem
		{
			/// <summary>
			/// Exposes the base class's CheckForBlocking to the test, with a throwaway list for its
			/// ref argument.
			/// </summary>
			public bool Blocked(PrimaryDocInfo doc, string action)
			{
				List<string> list = null;
				return CheckForBlocking(doc, action, ref list);
			}
		}

		[Fact]
		public void LockedDocumentIsSkippedUntilReleased()
		{
			// The card code is taken from the current ticks, so each run locks a code no earlier
			// run left locked.
			var doc = new PrimaryDocInfo { Code = DateTime.Now.Ticks, DocName = "Act" };
			var toLock = new List<BlockedResource.BlockDocResource> { new BlockedResource.BlockDocResource(doc.Code, doc.DocName, DateTime.Today, EPeriodType.None) };
			IBlockResource locks = ObjHelper.GetBlockedResource;
			locks.CreateResourcesForManyDocs(toLock, out var blocked, out var created);
			// The second request for the same document creates nothing and reports the card as
			// already blocked.
			locks.CreateResourcesForManyDocs(toLock, out var blocked2, out var created2);

			Assert.Single(created);
			Assert.Empty(blocked);
			Assert.Empty(created2);
			Assert.Equal(doc.Code, blocked2.Single().CardCode);
			Assert.True(new Sender().Blocked(doc, "Send"));
			Assert.False(new Sender().Blocked(doc, "Print"));

			locks.ReleaseResource(created[0]);
			Assert.False(new Sender().Blocked(doc, "Send"));
		}
	}
}
