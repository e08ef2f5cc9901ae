/*
 * Drives the projects services' measurement hooks against the host's sample database, opened as
 * project 1 or 2 through the ProjId flag. OnDeleteSheet gives SQL that clears only one sheet's
 * interface rows of the opened project. SaveMeasurementWPs refuses an updated row whose WP is not
 * a work item of the project. AfterMeasurementSave rewrites a measurement's interface rows. DataOp
 * filters the project's interface rows by column tokens.
 */
using System;
using System.Data;
using System.Linq;
using HostServices;
using ILVSLib.Datastores;
using Xunit;
using ampSSHost;

public class MeasurementTests {
  /// <summary>
  /// xUnit builds a new instance for each test, so each test drops and recreates this database. The
  /// assembly attribute in Db.cs stops tests from running at once on the same name.
  /// </summary>
  readonly DatastoreSpec spec = Db.Fresh("ampss_t_measurement");

  /// <summary>
  /// Values are sorted so that assertions do not depend on the order of the rows.
  /// </summary>
  static string[] Column(DataTable dt, string column) {
    return dt.Rows.Cast<DataRow>().Select(r => r[column].ToString()).OrderBy(v => v).ToArray();
  }

  [Fact]
  public void OnDeleteSheetRemovesThatSheetsInterfaceRows() {
    ampSSProjectsHostServices p1 = Db.Open(spec, "ProjId:1;UserId:5;"), p2 = Db.Open(spec, "ProjId:2;UserId:5;");
    Guid sheet = Guid.NewGuid();
    // p2 is given p1's WPGID as well, so the only difference between the rows is the project.
    string wp = Db.WPGID(p1, 101, 2);
    Db.SaveMeasurement(p1, sheet, wp);
    // One measurement is on another sheet of project 1, and one is on the same sheet but in
    // project 2; both must survive the delete.
    Guid other = Db.SaveMeasurement(p1, Guid.NewGuid(), wp), otherProject = Db.SaveMeasurement(p2, sheet, wp);
    // OnDeleteSheet only returns the script; the caller has to run it.
    p1.Datastore.ExecScript(p1.OnDeleteSheet(sheet), null);
    Assert.Equal(new[] { other.ToString(), otherProject.ToString() }.OrderBy(v => v),
      Column(Db.Rows(p1, "Select MSRMNTGID From alcPMMeasurementsInterfaceToAMP"), "MSRMNTGID"));
  }

  [Fact]
  public void MeasurementWPUpdatesNeedAWorkItemOfTheProject() {
    ampSSProjectsHostServices p = Db.Open(spec, "ProjId:1;UserId:5;");
    string wp101 = Db.WPGID(p, 101, 2), wp102 = Db.WPGID(p, 102, 2);
    Guid m = Db.AddMeasurement(p, Guid.NewGuid(), Guid.Empty, wp101, 2);
    Func<string[]> saved = () => Column(Db.Rows(p, "Select WPGID From alcPMMeasurementWPs Where MSRMNTGID = @p0", m), "WPGID");
    DataTable dt = Db.Rows(p, "Select * From alcPMMeasurementWPs Where MSRMNTGID = @p0", m);

    dt.Rows[0]["WPGID"] = wp102;
    p.SaveMeasurementWPs(dt, null);
    // wp102 is a work item of the project, so the update goes through, and Update accepts the row
    // as its new original.
    Assert.Equal(new[] { wp102 }, saved());

    dt.Rows[0]["WPGID"] = Guid.NewGuid().ToString();
    // An unknown WPGID on an updated row throws from the RowUpdating hook, and the stored row
    // keeps wp102.
    Assert.Equal("MeasurementWorkItemNotFound", Assert.Throws<ApplicationException>(() => p.SaveMeasurementWPs(dt, null)).Message);
    Assert.Equal(new[] { wp102 }, saved());

    // This undoes the failed change, back to the wp102 that the first save accepted.
    dt.RejectChanges();
    string unknown = Guid.NewGuid().ToString();
    // Values follow the table's column order (ProjGID, MSRMNTGID, WPGID, Value). An added row with
    // an unknown WP is saved without the check that updates get.
    dt.Rows.Add(p.ProjGID, m.ToString(), unknown, 1.0);
    p.SaveMeasurementWPs(dt, null);
    Assert.Equal(new[] { wp102, unknown }.OrderBy(v => v), saved());
  }

  [Fact]
  public void AfterMeasurementSaveWritesItsInterfaceRows() {
    ampSSProjectsHostServices p = Db.Open(spec, "ProjId:1;UserId:5;");
    string wp101 = Db.WPGID(p, 101, 2), wp102 = Db.WPGID(p, 102, 2);
    Guid m = Db.AddMeasurement(p, Guid.NewGuid(), Guid.Empty, wp101, 2);
    p.Datastore.ExecScript("Insert Into alcPMMeasurementWPs (ProjGID, MSRMNTGID, WPGID, Value) Values (@p0, @p1, @p2, 3)", null, p.ProjGID, m, wp102);
    Func<DataTable> rows = () => Db.Rows(p, "Select * From alcPMMeasurementsInterfaceToAMP Where MSRMNTGID = @p0", m);

    // Two measurement-WP rows give two interface rows, each carrying the measurement's Count,
    // Width, Length and Formula.
    p.AfterMeasurementSave(null, new Measurement { MSRMNTGID = m, Count = 2, Width = 1.5, Length = 3, Formula = "L*W" }, null);
    Assert.Equal(new[] { wp101, wp102 }.OrderBy(v => v), Column(rows(), "WPGID"));
    Assert.Equal(new object[] { p.ProjGID, 2.0, 1.5, 3.0, "L*W" }, new[] { "ProjGID", "Count", "Width", "Length", "Formula" }.Select(c => rows().Rows[0][c]));

    p.Datastore.ExecScript("Delete From alcPMMeasurementWPs Where WPGID = @p0", null, wp102);
    // Saving again deletes the older rows first, so only wp101 is left. The Formula left unset is
    // stored as null and reads back as DBNull.
    p.AfterMeasurementSave(null, new Measurement { MSRMNTGID = m, Count = 5 }, null);
    DataRow row = Assert.Single(rows().Rows.Cast<DataRow>());
    Assert.Equal(new object[] { wp101, 5.0, DBNull.Value }, new[] { row["WPGID"], row["Count"], row["Formula"] });
  }

  [Fact]
  public void DataOpReturnsTheProjectsRowsForTheTokens() {
    ampSSProjectsHostServices p1 = Db.Open(spec, "ProjId:1;UserId:5;"), p2 = Db.Open(spec, "ProjId:2;UserId:5;");
    string wp101 = Db.WPGID(p1, 101, 2);
    Guid m = Db.SaveMeasurement(p1, Guid.NewGuid(), wp101);
    Db.SaveMeasurement(p1, Guid.NewGuid(), Db.WPGID(p1, 102, 2));
    Db.SaveMeasurement(p2, Guid.NewGuid(), wp101);

    // Of the three measurements, the wp102 one fails the WPGID token, and p2's wp101 one belongs
    // to another project.
    DataRow row = Assert.Single(p1.DataOp("WPGID:" + wp101 + ";").Rows.Cast<DataRow>());
    Assert.Equal(new object[] { p1.ProjGID, m.ToString() }, new[] { row["ProjGID"], row["MSRMNTGID"] });
    // With null prms there are no tokens, so both of project 1's rows come back.
    Assert.Equal(2, p1.DataOp(null).Rows.Count);
  }
}
