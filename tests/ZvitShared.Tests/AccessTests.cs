using System;
using System.IO;
using System.Linq;
using DMF.Config;
using DMF.Storage.SQLKeeper;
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
	public class AccessTests : IDisposable
	{
		private readonly string _Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		private readonly SQLKeeper _Db;
		private readonly Ctx _Ctx;

		public AccessTests()
		{
			Directory.CreateDirectory(_Dir);
			CurrentConfig.LoadConfig(AppConfig.IFacesConfigFile);
			DMFEnvironment.CurrEnvironment["app_data"] = _Dir;
			IStartupConnect connect = DMFEnvironment.GetObject<IStartupConnect>();
			connect.Connect(connect.Connections.First());
			_Db = new SQLKeeper(SQLKeeper.ConfiguredConnection);
			long org = _Db.NextId("ORG"), user = _Db.NextId("USERS");
			_Db.Execute("INSERT INTO ORG (CODE, EDRPOU, NAME, JUR) VALUES (@p0, @p1, 'Org', 1)", org, new Random().Next(10000000, 99999999).ToString());
			_Db.Execute("INSERT INTO USERS (CODE, NAME) VALUES (@p0, 'clerk')", (int)user);
			_Ctx = CtxDetached.GetInstance(org, user, false, false, false, true, false, false, null);
			SubSystemAccessShared.ResetCache();
		}

		public void Dispose()
		{
			SubSystemAccessShared.ResetCache();
			Directory.Delete(_Dir, true);
		}

		[Fact]
		public void RoleOpensItsSubsystemsAndRestrictsItsSettings()
		{
			Assert.True(SubSystemAccessShared.IsAccess(_Ctx, SubSystems.AUTO_QTY));
			SubSystemAccessShared.ResetCache();

			long role = _Db.NextId("ROLES");
			_Db.Execute("INSERT INTO ROLES (CODE, NAME) VALUES (@p0, 'acts')", role);
			_Db.Execute("INSERT INTO USERROLES (IDUSER, IDORG, IDROLE) VALUES (@p0, @p1, @p2)", _Ctx.IdUser, _Ctx.FirmCode, role);
			_Db.Execute("INSERT INTO ROLESUBSYS (IDROLE, SUBSYS) VALUES (@p0, @p1)", role, (long)SubSystems.AUTO_ACT);
			_Db.Execute("INSERT INTO ROLESUBSYSSETT (IDROLE, SUBSYS, SETTTYPE) VALUES (@p0, @p1, @p2)", role, (long)SubSystems.AUTO_ACT, (int)SettingsType.SendOut);

			Assert.True(SubSystemAccessShared.IsAccess(_Ctx, SubSystems.AUTO_ACT));
			Assert.False(SubSystemAccessShared.IsAccess(_Ctx, SubSystems.AUTO_QTY));
			Assert.False(SubSystemAccessShared.IsAccess(_Ctx, SubSystems.AUTO_ACT, SettingsType.SendOut, false));
			Assert.True(SubSystemAccessShared.IsAccess(_Ctx, SubSystems.AUTO_ACT, SettingsType.ViewIn, false));
		}
	}
}
