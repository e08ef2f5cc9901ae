/*
 * Exercises the projects host service against a fresh database for each test. Opening with ProjId
 * and UserId flags creates or reuses a project and syncs its work packages. LoadWBS returns the
 * rows the user may see, and LoadWBSMeasurementsTree adds the measurement owner's rows. Each test
 * opens the service through Db helpers, seeds rows, then checks results with SQL bound to the
 * project's GID.
 */
using System;
using System.Data;
using System.Linq;
using ILVSLib.Datastores;
using Xunit;
using ampSSHost;

public class ProjectTests {
  /// <summary>
  /// xUnit builds a new class instance for each test, so every test gets its own spec from
  /// Db.Fresh.
  /// </summary>
  readonly DatastoreSpec spec = Db.Fresh("ampss_t_project");

  /// <summary>
  /// The where text is appended raw after the ProjGID filter, so it must begin with " and ".
  /// </summary>
  static int Count(ampSSProjectsHostServices s, string table, string where = "") {
    return Db.Rows(s, "Select * From " + table + " Where ProjGID = @p0" + where, s.ProjGID).Rows.Count;
  }

  [Fact]
  public void InitProjectCreatesReusesAndSyncsTheProject() {
    ampSSProjectsHostServices p1 = Db.Open(spec, "ProjId:1;UserId:5;");
    // ProjCode holds the ProjId flag as text.
    Assert.Equal("1", Db.Rows(p1, "Select ProjCode From alcPMProjects Where ProjGID = @p0", p1.ProjGID).Rows[0][0]);
    Assert.Equal(5, Count(p1, "alcPMWPsInterfaceToAMP", " and WPType = 2"));
    Assert.Equal(7, Count(p1, "alcPMWPsInterfaceToAMP", " and WPType = 1"));

    // A measurement is saved on work package 105, then 105 is removed from P_YM and 106 added.
    // Reopening must then drop 105 and its measurements and add 106.
    Db.SaveMeasurement(p1, Guid.NewGuid(), Db.WPGID(p1, 105, 2));
    p1.Datastore.ExecScript("Delete From P_YM Where SATIRID = 105; Insert Into P_YM Values (106, 1, 21, 4, 1, '27.582')", null);
    ampSSProjectsHostServices again = Db.Open(spec, "ProjId:1;UserId:5;");
    Assert.Equal(p1.ProjGID, again.ProjGID);
    Assert.Equal(new object[] { 101, 102, 103, 104, 106 }, Db.Rows(p1, "Select AMPId From alcPMWPsInterfaceToAMP Where ProjGID = @p0 and WPType = 2 Order By AMPId", p1.ProjGID).Rows.Cast<DataRow>().Select(r => r[0]));
    Assert.Equal(0, Count(p1, "alcPMMeasurementWPs"));
    Assert.Equal(0, Count(p1, "alcPMMeasurementsInterfaceToAMP"));

    // A second project gets its own GID and must leave project 1's seven WPType 1 rows untouched.
    ampSSProjectsHostServices p2 = Db.Open(spec, "ProjId:2;UserId:5;");
    Assert.NotEqual(p1.ProjGID, p2.ProjGID);
    Assert.Equal(7, Count(p1, "alcPMWPsInterfaceToAMP", " and WPType = 1"));
    // Eight rows: the four groups visible earlier plus items 101, 102, 104 and the new 106.
    Assert.Equal(8, p1.LoadWBS(Guid.NewGuid(), null).Rows.Count);
  }

  [Fact]
  public void LoadWBSShowsWhatTheUserMaySee() {
    ampSSProjectsHostServices s = Db.Open(spec, "ProjId:1;UserId:5;");
    DataTable dt = s.LoadWBS(Guid.NewGuid(), null);
    // Only seven of the twelve synced rows come back for user 5, and item 103 is among those left
    // out.
    Assert.Equal(new object[] { 10, 11, 20, 21, 101, 102, 104 }, dt.Select("", "ObjPos").Select(r => r["ObjPos"]));
    DataRow item = dt.Select("ObjPos = 102")[0];
    // The description is prefixed with the item's code in brackets, and the parent is the WPType 1
    // row with AMPId 11.
    Assert.Equal(new object[] { "(23.014) Reinforcement", "kg", 1.2, Db.WPGID(s, 11, 1), "0003" }, new[] { item["WPDescr"], item["WPUnit"], item["WPPrice"], item["ObjParentGID"], item["ObjType"] });
    Assert.Equal("(01.1) Foundations", dt.Select("ObjPos = 11")[0]["WPDescr"]);
    // Top-level groups have no parent.
    Assert.Equal(DBNull.Value, dt.Select("ObjPos = 10")[0]["ObjParentGID"]);

    // A WPGID filter narrows the result to that single work package.
    DataTable one = s.LoadWBS(Guid.NewGuid(), "WPGID:" + item["WPGID"] + ";");
    Assert.Equal(102, Assert.Single(one.Rows.Cast<DataRow>())["ObjPos"]);
  }

  [Fact]
  public void LoadWBSMeasurementsTreeShowsTheOwnersMeasurements() {
    ampSSProjectsHostServices s = Db.Open(spec, "ProjId:1;UserId:5;");
    Guid owner = Guid.NewGuid(), sheet = Guid.NewGuid();
    // The owner records 2.5 and 1.5 on 101, and a different owner records 4 on 102.
    Guid m1 = Db.AddMeasurement(s, sheet, owner, Db.WPGID(s, 101, 2), 2.5, 7);
    Db.AddMeasurement(s, sheet, owner, Db.WPGID(s, 101, 2), 1.5, 8);
    Db.AddMeasurement(s, sheet, Guid.NewGuid(), Db.WPGID(s, 102, 2), 4, 9);
    s.MSRMNTOwnerGID = owner;

    DataTable dt = s.LoadWBSMeasurementsTree(Guid.NewGuid(), null);
    // Seven WBS rows plus only the owner's two measurement rows make nine.
    Assert.Equal(9, dt.Rows.Count);
    Assert.Equal(new object[] { 1.5, 2.5 }, dt.Select("ObjType = '00MM'", "Qnt").Select(r => r["Qnt"]));
    // Work package totals sum every owner's quantities: 2.5 + 1.5 = 4 on 101, and the other
    // owner's 4 on 102.
    Assert.Equal(4.0, dt.Select("ObjPos = 101")[0]["Qnt"]);
    Assert.Equal(4.0, dt.Select("ObjPos = 102")[0]["Qnt"]);
    // Only these three columns are editable; every other column is read-only.
    Assert.Equal(new[] { "WPDescr", "Qnt", "MeasurementVisible" }.OrderBy(c => c), dt.Columns.Cast<DataColumn>().Where(c => !c.ReadOnly).Select(c => c.ColumnName).OrderBy(c => c), StringComparer.OrdinalIgnoreCase);

    DataRow one = Assert.Single(s.LoadWBSMeasurementsTree(Guid.NewGuid(), m1).Rows.Cast<DataRow>());
    // A measurement row's ObjPos is 1000000 plus its number, so measurement 7 gives 1000007.
    Assert.Equal(new object[] { "Measurement 7", 1000007, 2.5 }, new[] { one["WPDescr"], one["ObjPos"], one["Qnt"] });
  }
}
