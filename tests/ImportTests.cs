/*
 * Checks that ImportProject turns a raw project file into a new project of the opened database.
 * The project gets a new GID, and its code and title come from the code passed in. Its ProjInfo
 * rows are re-keyed to the new GID. Its WP interface rows are remapped through
 * DT_HYM2KHYM_KMPOZLIST, and rows with no mapping are dropped. A second import under the same code
 * throws and adds nothing.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;
using ampSSHost;

public class ImportTests {
  // A raw project file: for the stand-in an SQL script, its tables without ProjGID but alcPMProjects
  const string RawProject = @"Create Table alcPMProjects (ProjGID varchar(36), ProjCode varchar(50), ProjTitle varchar(200), ProjDescr varchar(500));
Insert Into alcPMProjects Values ('7d1c0a52-5d43-4c3e-9b39-2f4b6f0e8a11', 'OLD', 'Old title', 'From the file');
Create Table ProjInfo (InfoName varchar(50), InfoValue varchar(500));
Insert Into ProjInfo Values ('Client', 'ACME');
Create Table alcPMWPsInterfaceToAMP (WPGID varchar(36), AMPId int, WPType int);
Insert Into alcPMWPsInterfaceToAMP Values ('w1', 501, 1), ('w2', 601, 2), ('w3', 602, 2), ('w4', 601, 1);";

  [Fact]
  public void ImportProjectMakesANewProjectWithRemappedWPs() {
    string file = Path.GetTempFileName();
    File.WriteAllText(file, RawProject);
    ampSSProjectsHostServices s = new ampSSProjectsHostServices(Db.Fresh("ampss_t_import", "ProjId:1;UserId:5;"));
    s.Initialize();
    s.Datastore.ExecScript("Insert Into DT_HYM2KHYM_KMPOZLIST Values (1, 501, 11, 1), (1, 601, 101, 2), (2, 602, 102, 2)", null);

    Assert.True(s.ImportProject(Guid.NewGuid(), "1", file));
    DataRow project = Assert.Single(Db.Rows(s, "Select * From alcPMProjects").Rows.Cast<DataRow>());
    string projGID = project["ProjGID"].ToString();
    // The file's 'OLD' code and title give way to the import code "1"; only the description is
    // kept from the file.
    Assert.Equal(new object[] { "1", "1", "From the file" }, new[] { project["ProjCode"], project["ProjTitle"], project["ProjDescr"] });
    Assert.NotEqual("7d1c0a52-5d43-4c3e-9b39-2f4b6f0e8a11", projGID);
    // The file's ProjInfo has no ProjGID column, so the single info row must come back under the
    // newly made GID.
    Assert.Equal("ACME", Assert.Single(Db.Rows(s, "Select InfoValue From ProjInfo Where ProjGID = @p0", projGID).Rows.Cast<DataRow>())[0]);
    Func<string[]> wps = () => Db.Rows(s, "Select ProjGID || ':' || WPGID || ':' || AMPId || ':' || WPType From alcPMWPsInterfaceToAMP Order By WPGID").Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToArray();
    Assert.Equal(new[] { projGID + ":w1:11:1", projGID + ":w2:101:2" }, wps());

    // The stub's MessageExceptionRsrc throws the resource name as the message, so a duplicate code
    // is seen by that name.
    Assert.Equal("ProjectCodeAlreadyExists", Assert.Throws<ApplicationException>(() => s.ImportProject(Guid.NewGuid(), "1", file)).Message);
    // The failed import must leave the first project and its two WP rows exactly as they were.
    Assert.Equal(1, Db.Rows(s, "Select * From alcPMProjects").Rows.Count);
    Assert.Equal(2, wps().Length);
  }
}
