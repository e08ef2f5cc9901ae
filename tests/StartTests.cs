/*
 * Checks how the host services start up. The library service opens the database named by the
 * static LibDBName. The application service reads ServiceSpecificFlags to set ilLIB.AppFlags and
 * log in the user. The projects service creates its schema, or upgrades an older one step by step
 * to version 1.016. Names and flags are static, so each test sets them before constructing a
 * service.
 */
using System;
using System.Data;
using ILVSLib;
using ILVSLib.Datastores;
using Xunit;
using ampSSHost;

public class StartTests {
  [Fact]
  public void LibraryDatastoreOpensOnLibDBName() {
    DatastoreSpec spec = Db.Fresh("ampss_t_lib");
    ampSSLibHostServices.LibDBName = "ampss_t_lib";
    // current_database() reports which PostgreSQL database the connection actually opened.
    Assert.Equal("ampss_t_lib", new ampSSLibHostServices(spec).Datastore.CreateAndLoadDatatable("db", "Select current_database()").Rows[0][0]);

    ampSSLibHostServices.LibDBName = "";
    // With an empty name, reading Datastore throws rather than opening a database.
    Assert.Throws<InvalidOperationException>(() => new ampSSLibHostServices(spec).Datastore);
  }

  [Fact]
  public void InitializeSetsFlagsAndLogsInTheUser() {
    DatastoreSpec spec = Db.Fresh("ampss_t_users", "ProjId:1;UserId:5;EmbeddedInAMP:1;");
    ampSSApplicationManagementHostServices.UsersDBName = "ampss_t_users";
    ampSSApplicationManagementHostServices services = new ampSSApplicationManagementHostServices(spec);
    // EmbeddedInAMP:1 turns off standalone mode, user login, project import and the About form,
    // and registers user 5 in alcUsers.
    services.Initialize();
    Assert.False(ilLIB.AppFlags.IsStandAlone);
    Assert.True(ilLIB.AppFlags.DisableUserLogin && ilLIB.AppFlags.DisableImportProject && !ilLIB.AppFlags.ShowAboutForm);
    Assert.Equal("5", services.LoggedInUserId);
    Assert.Equal(1, services.Datastore.CreateAndLoadDatatable("u", "Select UserId From alcUsers Where UserId = '5'").Rows.Count);

    // Any other EmbeddedInAMP value, or none at all, leaves the app standalone, and the user still
    // comes from UserId.
    foreach (string flags in new[] { "UserId:6;EmbeddedInAMP:2;", "UserId:6;" }) {
      spec.ServiceSpecificFlags = flags;
      services = new ampSSApplicationManagementHostServices(spec);
      services.Initialize();
      Assert.True(ilLIB.AppFlags.IsStandAlone);
      Assert.Equal("6", services.LoggedInUserId);
    }
  }

  [Fact]
  public void ProjectsDatabaseIsCreatedThenUpgradedStepByStep() {
    DatastoreSpec spec = Db.Fresh("ampss_t_projdb");
    ampSSProjectsHostServices services = new ampSSProjectsHostServices(spec);
    services.Initialize();
    services.Datastore.ClearSchemaTables();
    foreach (string table in new[] { "alcDBStatus", "alcPMProjects", "alcPMWPsInterfaceToAMP", "alcPMMeasurementsInterfaceToAMP" })
      Assert.True(services.Datastore.TableExists(table), table);
    Assert.True(services.Datastore.ViewExists("VEXNUSERGRUPYETKI"));
    Assert.Equal("1.016", Db.Rows(services, "Select DBVersion From alcDBStatus").Rows[0][0]);

    // @p0 is Guid.Empty for both ProjGID and WPGID, and @p1 to @p3 are the GIDs a, b and c.
    // Setting DBVersion back to 1.011 makes the next Initialize run the upgrade steps.
    services.Datastore.ExecScript("Insert Into alcPMMeasurementsInterfaceToAMP (ProjGID, MSRMNTGID, WPGID, Count, Width, Length, Formula) Values " +
      "(@p0, @p1, @p0, 2, 3, 4, 'L*W'), (@p0, @p2, @p0, 5, 6, 7, Null), (@p0, @p3, @p0, 8, 9, 10, ''); Update alcDBStatus Set DBVersion = '1.011'",
      null, Guid.Empty, "a", "b", "c");
    services = new ampSSProjectsHostServices(spec);
    services.Initialize();
    Assert.Equal("1.016", Db.Rows(services, "Select DBVersion From alcDBStatus").Rows[0][0]);
    DataTable dt = Db.Rows(services, "Select MSRMNTGID || ':' || Count || ',' || Width || ',' || Length From alcPMMeasurementsInterfaceToAMP Order By MSRMNTGID");
    // The upgrade zeroes Count, Width and Length only where Formula has text ('L*W'); rows with a
    // Null or empty formula keep their values.
    Assert.Equal(new object[] { "a:0,0,0", "b:5,6,7", "c:8,9,10" }, new[] { dt.Rows[0][0], dt.Rows[1][0], dt.Rows[2][0] });
  }
}
