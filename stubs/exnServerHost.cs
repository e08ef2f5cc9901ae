// Stand-in for exnServerHost, the measurement tool's server host: the base classes of a plug-in's
// library, application management and projects services.
using System;
using System.Data;
using ILVSLib.Datastores;
using HostServices;

namespace exnServerHost {
  public abstract class exnServerLibHostServices {
    protected DatastoreSpec dsSpec;
    Datastore m_Datastore;

    protected exnServerLibHostServices(DatastoreSpec dsSpec) {
      this.dsSpec = dsSpec;
    }

    protected abstract string LibraryDBName { get; }

    // The library datastore, opened on LibraryDBName
    public Datastore Datastore {
      get { return m_Datastore ?? (m_Datastore = new Datastore(dsSpec, LibraryDBName)); }
    }
  }

  public abstract class exnServerApplicationManagementHostServices {
    protected DatastoreSpec dsSpec;

    protected exnServerApplicationManagementHostServices(DatastoreSpec dsSpec) {
      this.dsSpec = dsSpec;
    }

    protected abstract string UsersDataStoreName { get; }

    public Datastore Datastore { get; private set; }
    public string LoggedInUserId { get; private set; }

    // Opens the users datastore and creates its table when missing
    public virtual void Initialize() {
      Datastore = new Datastore(dsSpec, UsersDataStoreName);
      Datastore.ExecScript("Create Table If Not Exists alcUsers (UserId nvarchar(50) Primary Key)", null);
    }

    // Logs in the user the host names, adding it to the users on its first log in
    protected void AutoUserLogIn(string userId) {
      Datastore.ExecScript("Insert Into alcUsers (UserId) Values (@p0) On Conflict Do Nothing", null, userId);
      LoggedInUserId = userId;
    }
  }

  public delegate void exnDBUpdate();

  public abstract class exnServerProjectsHostServices : ProjectsHostServices {
    protected string[] DBVersions;
    protected exnDBUpdate[] exnDBUpdateMethods;
    // Measurement rows are placed after the work items: ObjPos = m_MsrmntNoBase + MSRMNTId
    protected int m_MsrmntNoBase = 1000000;

    protected exnServerProjectsHostServices(DatastoreSpec dsSpec)
      : base(dsSpec) {
    }

    protected virtual ApplicationMode AppMode {
      get { return dsSpec.AppMode; }
    }

    // Owner of the measurements shown, set by the host for its user
    public Guid MSRMNTOwnerGID { get; set; }

    protected virtual string DBScript {
      get {
        return "Create Table alcDBStatus (DBVersion nvarchar(10) Not Null)\nGO\n" +
          "Create Table alcPMProjects (ProjGID uniqueidentifier Not Null Primary Key, ProjCode nvarchar(50), ProjTitle nvarchar(200), ProjDescr nvarchar(500))\nGO\n" +
          "Create Table ProjInfo (ProjGID uniqueidentifier Not Null, InfoName nvarchar(50), InfoValue nvarchar(500))\nGO\n" +
          "Create Table alcPMMeasurements (MSRMNTGID uniqueidentifier Not Null Primary Key, MSRMNTProjGID uniqueidentifier Not Null, MSRMNTDRNGGID uniqueidentifier, " +
          "MSRMNTMCGID uniqueidentifier, MSRMNTOwnerGID uniqueidentifier, MSRMNTId int, MSRMNTDescr nvarchar(500), MSRMNTColor int, MSRMNTType int, MSRMNTLabel nvarchar(100))\nGO\n" +
          "Create Table alcPMMeasurementWPs (ProjGID uniqueidentifier Not Null, MSRMNTGID uniqueidentifier Not Null References alcPMMeasurements On Delete Cascade, " +
          "WPGID uniqueidentifier Not Null, Value float, Primary Key (ProjGID, MSRMNTGID, WPGID))\nGO\n";
      }
    }

    // The script above makes the tables as they are now; it records the first version, and the steps
    // after it have nothing left to change in them.
    protected void DBCreated(Datastore dstr) {
      dstr.ExecScript("Insert Into alcDBStatus (DBVersion) Values (@p0)", null, "1.002");
    }

    protected void exnDBVer1_002To1_003() { }
    protected void exnDBVer1_003To1_004() { }
    protected void exnDBVer1_004To1_005() { }
    protected void exnDBVer1_005To1_006() { }
    protected void exnDBVer1_006To1_007() { }
    protected void exnDBVer1_007To1_008() { }
    protected void exnDBVer1_008To1_009() { }
    protected void exnDBVer1_009To1_010() { }
    protected void exnDBVer1_010To1_011() { }
    protected void exnDBVer1_011To1_012() { }
    protected void exnDBVer1_012To1_013() { }
    protected void exnDBVer1_013To1_014() { }
    protected void exnDBVer1_014To1_015() { }

    public abstract bool InitializeProjectsDatabase(Datastore dstr);
    protected abstract void SetDBUpdateInfo();

    // Makes the projects database ready, then runs the update steps past its version
    public virtual void Initialize() {
      InitializeProjectsDatabase(Datastore);
      SetDBUpdateInfo();
      string version = Datastore.CreateAndLoadDatatable("alcDBStatus", "Select DBVersion From alcDBStatus").Rows[0][0].ToString();
      for (int i = 0; i < DBVersions.Length; i++)
        if (string.CompareOrdinal(DBVersions[i], version) > 0) {
          exnDBUpdateMethods[i]();
          Datastore.ExecScript("Update alcDBStatus Set DBVersion = @p0", null, DBVersions[i]);
        }
    }

    // The host's save of measurement-WP rows; each row passes RowUpdatingMeasurementWPs first.
    public void SaveMeasurementWPs(DataTable dt, object txn) {
      var da = Datastore.GetCommands(dt, "alcPMMeasurementWPs", "ProjGID,MSRMNTGID,WPGID", "", "");
      da.RowUpdating += (s, e) => RowUpdatingMeasurementWPs(e, txn);
      Datastore.UpdateDB(dt, "alcPMMeasurementWPs", da, txn);
    }

    public abstract DataTable LoadWBSMeasurementsTree(Guid operationId, object prms, object txn = null);
    public abstract DataTable LoadWBS(Guid operationId, object prms, object txn = null);
    public abstract string OnDeleteSheet(Guid sheetGID);
    public abstract void UpdateWPsTable(Guid operationId);
    public abstract void AfterMeasurementSave(IProjectDomain projectDomain, IMeasurement msrmnt, object txn);
    protected abstract void RowUpdatingMeasurementWPs(System.Data.Common.RowUpdatingEventArgs e, object txn);
    public abstract void SaveWBS(Guid operationId, DataTable dt, object prms, object txn);
    public abstract bool ImportProject(Guid operationId, string projectCode, string fileName);
    public abstract DataTable DataOp(object prms);
  }
}
