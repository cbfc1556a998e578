using Xunit;
using ZvitInterface;
using ZvitInterface.Adm;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;

namespace ZvitShared.Tests
{
	/// <summary>
	/// J39: a user's access to subsystems comes from the roles the user has in the organisation.
	/// </summary>
	public class AccessTests : DatabaseTest
	{
		private readonly Ctx _Ctx;

		public AccessTests()
		{
			_Ctx = AddOrg("Org");
			SubSystemAccessShared.ResetCache();
		}

		public override void Dispose()
		{
			SubSystemAccessShared.ResetCache();
			base.Dispose();
		}

		[Fact]
		public void RoleOpensItsSubsystemsAndRestrictsItsSettings()
		{
			Assert.True(SubSystemAccessShared.IsAccess(_Ctx, SubSystems.AUTO_QTY));
			SubSystemAccessShared.ResetCache();

			long role = Db.NextId("ROLES");
			Db.Execute("INSERT INTO ROLES (CODE, NAME) VALUES (@p0, 'acts')", role);
			Db.Execute("INSERT INTO USERROLES (IDUSER, IDORG, IDROLE) VALUES (@p0, @p1, @p2)", _Ctx.IdUser, _Ctx.FirmCode, role);
			Db.Execute("INSERT INTO ROLESUBSYS (IDROLE, SUBSYS) VALUES (@p0, @p1)", role, (long)SubSystems.AUTO_ACT);
			Db.Execute("INSERT INTO ROLESUBSYSSETT (IDROLE, SUBSYS, SETTTYPE) VALUES (@p0, @p1, @p2)", role, (long)SubSystems.AUTO_ACT, (int)SettingsType.SendOut);

			Assert.True(SubSystemAccessShared.IsAccess(_Ctx, SubSystems.AUTO_ACT));
			Assert.False(SubSystemAccessShared.IsAccess(_Ctx, SubSystems.AUTO_QTY));
			Assert.False(SubSystemAccessShared.IsAccess(_Ctx, SubSystems.AUTO_ACT, SettingsType.SendOut, false));
			Assert.True(SubSystemAccessShared.IsAccess(_Ctx, SubSystems.AUTO_ACT, SettingsType.ViewIn, false));
		}
	}
}
