using System;
using System.Data;
using System.Windows.Forms;
using System.Reflection;

using ILVSLib;
using ILVSLib.Datastores;
using clsCommonLib;
using exnServerHost;
using HostServices;
using HostServices.Service;

namespace ampSSHost {
  /// <summary>
  /// Class Services Library Services class of ampSS
  /// </summary>
  public class ampSSLibHostServices : exnServerLibHostServices {

    public ampSSLibHostServices(DatastoreSpec dsSpec)
      : base(dsSpec) {
    }

    public static string LibDBName = "";

    protected override string LibraryDBName {
      get {
        // An empty name is treated as not configured and throws instead of returning a blank
        // database name.
        if (LibDBName == "")
          ilLIB.ThrowExceptionSNH("Library DB name not specified");
        return LibDBName;
      }
    }

  }

  /// <summary>
  /// Class Services for Manage Application Users
  /// Provides "Application Management" services for ampSS datastores
  /// </summary>
  public class ampSSApplicationManagementHostServices : exnServerApplicationManagementHostServices {

    public ampSSApplicationManagementHostServices(DatastoreSpec dsSpec)
      : base(dsSpec) {
    }

    public static string UsersDBName = "";

    protected override string UsersDataStoreName {
      get {
        // An empty name is treated as not configured and throws instead of returning a blank
        // database name.
        if (UsersDBName == "")
          ilLIB.ThrowExceptionSNH("Users DB name not specified");
        return UsersDBName;
      }
    }

    /// Initialize the Users datastore. Make sure Users tables exist, create otherwise
    /// ***** Call this method (in the overridde) only after parent databases have been initialized *****
    public override void Initialize() {
      // The base datastore has to be initialized before the flags are set and before the auto
      // login.
      base.Initialize();
      // The service runs standalone unless the EmbeddedInAMP token is exactly "1". A missing token
      // or any other value counts as standalone.
      ilLIB.AppFlags.IsStandAlone = ilLIB.ReadToken("EmbeddedInAMP", dsSpec.ServiceSpecificFlags, ";") != "1";
      // Project, user, login, import and export UI actions are switched off because the host
      // supplies the user and the project.
      ilLIB.AppFlags.DisableDeleteProject = true;
      ilLIB.AppFlags.DisableUsersEdit = true;
      ilLIB.AppFlags.DisableUserLogin = true;
      ilLIB.AppFlags.DisableExportProject = true;
      ilLIB.AppFlags.DisableImportProject = true;
      ilLIB.AppFlags.ShowAboutForm = false;
      ilLIB.AppFlags.ShowServerName = false;
      // This logs in as the UserId passed in the service flags, so a login form is never shown.
      AutoUserLogIn(ilLIB.ReadToken("UserId", dsSpec.ServiceSpecificFlags, ";"));
    }
  }

  /// <summary>
  /// Class Services for Projects (WBS Module) functions
  /// Provides "WBS" services for ampSS datastores
  /// </summary>
  public class ampSSProjectsHostServices : exnServerProjectsHostServices {

    /// <summary>
    /// These values are stored in alcPMWPsInterfaceToAMP.WPType. Group rows use 1 and work item
    /// rows use 2. The SQL in SaveProjectTablesExtra repeats these literals.
    /// </summary>
    int GroupType = 1;
    int WPType = 2;

    public ampSSProjectsHostServices(DatastoreSpec dsSpec)
      : base(dsSpec) {
    }

    /// Get the application mode to use for the Projects services
    protected override ApplicationMode AppMode {
      get { return ApplicationMode.AMPIntegration; }
    }

    // AMP 1.011 --> 1.012
    // Clear counts for formuted measurements
    protected void ampDBVer1_011To1_012() {
      // Rows that have a non-empty Formula get their Count, Width and Length set to 0.
      Datastore.ExecScript("Update alcPMMeasurementsInterfaceToAMP Set Count = 0, Width = 0, Length = 0 Where (Formula is not null) and (Formula <> '')", null);
    }

    // Set up DB updating info - call this method after the Projects tables have been confirmed 
    protected override void SetDBUpdateInfo() {
      // The DBVersions list and the exnDBUpdateMethods list are matched by position and must stay
      // the same length. Entry i upgrades the store to DBVersions[i]. For example, the tenth
      // method upgrades to "1.012".
      DBVersions = new string[] { "1.003", "1.004", "1.005", "1.006", "1.007", "1.008", "1.009", "1.010", "1.011", "1.012", "1.013", "1.014", "1.015", "1.016" };
      // The 1.011 to 1.012 step is replaced with the AMP-specific ampDBVer1_011To1_012. The last
      // entry reuses exnDBVer1_011To1_012 for the 1.016 upgrade.
      exnDBUpdateMethods = new exnDBUpdate[] { exnDBVer1_002To1_003, exnDBVer1_003To1_004, exnDBVer1_004To1_005,
        exnDBVer1_005To1_006, exnDBVer1_006To1_007, exnDBVer1_007To1_008,
        exnDBVer1_008To1_009, exnDBVer1_009To1_010, exnDBVer1_010To1_011,
        ampDBVer1_011To1_012, exnDBVer1_012To1_013, exnDBVer1_013To1_014,
        exnDBVer1_014To1_015, exnDBVer1_011To1_012 };
    }

    public override bool InitializeProjectsDatabase(Datastore dstr) {
      // Create tables only if not already present
      if (!dstr.TableExists("alcDBStatus")) {
        Datastore.ExecMultipleScripts(DBScript, null);
        // The cached schema is cleared so that the newly created tables can be seen by the calls
        // that follow.
        dstr.ClearSchemaTables();
        DBCreated(dstr);
      }

      // Some views
      if (!dstr.ViewExists("VEXNUSERGRUPYETKI")) {
        string CreateVEXNUSERGRUPYETKI = "CREATE VIEW dbo.VEXNUSERGRUPYETKI AS " +
                  "SELECT G.SATIRID AS GRUPID,Y.USERID,G.PROJEID,G.PARENTID " +
                "FROM P_GRUP G INNER JOIN P_GRUPYETKI Y ON G.SATIRID=Y.GRUPID AND G.PROJEID=Y.PROJEID " +
                "WHERE YETKILI=1 AND DBO.FGF_PROJEGRUPCHILDCOUNT(G.PROJEID,G.SATIRID)=0";
        Datastore.ExecScript(CreateVEXNUSERGRUPYETKI, null);
      }
      return true;
    }

    private System.Resources.ResourceManager RsrcManager {
      get { return new System.Resources.ResourceManager("ampSSHost.ampSSResources", System.Reflection.Assembly.GetExecutingAssembly()); }
    }
    protected override string DBScript {
      // The base script and the project script from resources are joined with a line break, and
      // ExecMultipleScripts runs them in one pass.
      get { return base.DBScript + "\r\n" + (string)RsrcManager.GetObject(ProjectsService.ProjectsDB); }
    }

    private int AMPProjId {
      // Convert.ToInt32 throws if the ProjId token is not numeric. Because the value is parsed as
      // an int before it is placed in SQL, only digits reach the queries.
      get { return Convert.ToInt32(ilLIB.ReadToken("ProjId", dsSpec.ServiceSpecificFlags, ";")); }
    }

    private int AMPUserId {
      get { return Convert.ToInt32(ilLIB.ReadToken("UserId", dsSpec.ServiceSpecificFlags, ";")); }
    }

    /// <summary>
    /// Project is created or opened for measurement tool services interfaces. Ensure the system database setup for the project
    /// Needs to be implemented only if the interface services are implemented
    /// </summary>
    public override Guid InitProject(Guid operationId, Guid projGID) {
      // The host project is identified by ProjCode, which is the host ProjId as text. The first
      // open creates the project record, and later opens reuse its ProjGID.
      string ProjId = AMPProjId.ToString();
      DataTable dt = Datastore.CreateAndLoadDatatable(DataItem.AMPProject.ToString(), string.Format("Select * From alcPMProjects Where ProjCode = '{0}'", ProjId));
      if (dt.Rows.Count == 0) {
        SetupNewProject(Guid.NewGuid(), "", ProjId, ProjId, null);
      }
      else
        SetProjGID(new Guid(dt.Rows[0]["ProjGID"].ToString()));

      ilWaitMessageFrm wFrm = new ilWaitMessageFrm();
      try {
        wFrm.ShowWait("", "");
        // The interface tables are synced with the host on every open, while a wait message is
        // shown. The finally block closes the message even if the sync throws.
        UpdateWPsTable(operationId);
      }
      finally {
        wFrm.CloseWait();
      }
      return new Guid(this.ProjGID);
    }

    string GetWPDescr {
      get { return "'(' + P_YM.POZNO + ') ' + P_BFPOZ.TANIMI"; }
    }

    string GetGroupDescr {
      get { return "'(' + P_GRUP.GRUPKODU + ') ' + P_GRUP.GRUPADI"; }
    }

    string P_GRUP {
      // A group is shown if the user is granted it directly. A group that has children is shown if
      // the user is granted at least one of its direct children. Parameter {0} is the project id
      // and {1} is the user id.
      get { return string.Format("SELECT SATIRID, GRUPKODU, GRUPADI, PARENTID, PROJEID FROM P_GRUP GR " +
            "WHERE ((DBO.FGF_PROJEGRUPCHILDCOUNT(GR.PROJEID,GR.SATIRID)>0 AND " +
                    "(SELECT COUNT(*) FROM " +
                      " VEXNUSERGRUPYETKI Y1 " +
                      "WHERE Y1.PROJEID=Gr.PROJEID AND Y1.USERID={1} AND Y1.PARENTID=GR.SATIRID)>0) " +
              "OR (GR.SATIRID IN (SELECT GRUPID FROM VEXNUSERGRUPYETKI Y WHERE Y.PROJEID=Gr.PROJEID AND Y.USERID={1}))) " +
              "AND GR.PROJEID={0} ", AMPProjId, AMPUserId); }
    }

    string GRUPS {
      // This uses the same filter as P_GRUP but returns only SATIRID, so it can be used in
      // "PARENTID in (...)".
      get { return string.Format("SELECT SATIRID FROM P_GRUP GR " +
                      "WHERE ((DBO.FGF_PROJEGRUPCHILDCOUNT(GR.PROJEID,GR.SATIRID)>0 AND " +
                              "(SELECT COUNT(*) FROM " +
                        " VEXNUSERGRUPYETKI Y1 " +
                        "WHERE Y1.PROJEID=Gr.PROJEID AND Y1.USERID={1} AND Y1.PARENTID=GR.SATIRID)>0) " +
                        "OR (GR.SATIRID IN (SELECT GRUPID FROM VEXNUSERGRUPYETKI Y WHERE Y.PROJEID=Gr.PROJEID AND Y.USERID={1}))) " +
                        "AND GR.PROJEID={0} ", AMPProjId, AMPUserId);  }
    }


    /// <summary>
    /// Load project WBS for measurements
    /// </summary>
    public override DataTable LoadWBSMeasurementsTree(Guid operationId, object prms, object txn = null) {

      string comm;

      // When prms is not null, only the measurement whose MSRMNTGID equals prms is returned. Its
      // ObjPos is offset by m_MsrmntNoBase plus MSRMNTId.
      if (prms != null) {
        // Return meausrements for the WP GID specified (Null = default = root)

        comm = "Select NEWID() as WPGID, cast(MSRMNTDescr as nvarchar(500)) as WPDescr, cast('' as nvarchar(10)) as WPUnit, " +
              string.Format("cast(null as float) as WPPrice, WPGID as ObjParentGID, '00MM' as ObjType, ({0} + MSRMNTId) as ObjPos, Value as Qnt, ", m_MsrmntNoBase) +
              "alcPMMeasurements.MSRMNTGID, alcPMMeasurements.MSRMNTDRNGGID as SheetGID, alcPMMeasurements.MSRMNTMCGID, alcPMMeasurements.MSRMNTOwnerGID, alcPMMeasurements.MSRMNTColor, 0 as MeasurementVisible, alcPMMeasurements.MSRMNTType, alcPMMeasurements.MSRMNTLabel " +
              "From alcPMMeasurementWPs " +
                    "Inner Join alcPMMeasurements On (alcPMMeasurements.MSRMNTGID = alcPMMeasurementWPs.MSRMNTGID) and (alcPMMeasurementWPs.ProjGID = alcPMMeasurements.MSRMNTProjGID) " +
              string.Format("Where (alcPMMeasurements.MSRMNTGID = '{0}') and (alcPMMeasurementWPs.ProjGID = '{1}') ", prms.ToString().Replace("'", "''"), ProjGID);

      }
      else comm = "WITH WBSMeasurementsTree (WPGID,WPDescr,WPUnit,WPPrice,ObjParentGID,ObjType,ObjPos,Qnt,MSRMNTGID,SheetGID,MSRMNTMCGID,MSRMNTOwnerGID,MSRMNTColor,MeasurementVisible,MSRMNTType,MSRMNTLabel) AS ( " +
                  string.Format("Select alcPMWPsInterfaceToAMP.WPGID, ({0}) as WPDescr, '' as WPUnit, cast(null as float) as WPPrice, ", GetGroupDescr) +
                  "groups.WPGID as ObjParentGID, '0002' as ObjType, alcPMWPsInterfaceToAMP.AMPId as ObjPos, " +
                  string.Format("(Select Sum(IsNull(Value,0)) From alcPMMeasurementWPs Where (alcPMMeasurementWPs.WPGID = alcPMWPsInterfaceToAMP.WPGID) and (alcPMMeasurementWPs.ProjGID = '{0}')) as Qnt, ", ProjGID) +
                    string.Format("'{0}', '{0}', '{0}', '{0}', 0, 0, 0, '' as MSRMNTLabel ", Guid.Empty.ToString()) +
                  "From alcPMWPsInterfaceToAMP " +
                  string.Format("Inner Join ({1}) P_GRUP On (P_GRUP.SATIRID = alcPMWPsInterfaceToAMP.AMPId) and (P_GRUP.PROJEID = {0}) ", AMPProjId, P_GRUP) +
                "Left Outer Join (select WPGID,AMPId from alcPMWPsInterfaceToAMP as grps Where grps.WPType = " + GroupType + ") as groups On (groups.AMPId = P_GRUP.PARENTID) " +
                  string.Format("Where (alcPMWPsInterfaceToAMP.ProjGID = '{0}') and (alcPMWPsInterfaceToAMP.WPType = {1})", ProjGID, GroupType) +

                " UNION " +

                  string.Format("Select alcPMWPsInterfaceToAMP.WPGID, ({0}) as WPDescr, D_BFPOZBIRIM.BIRIM as WPUnit, P_BFPOZ.FKURUM as WPPrice, ", GetWPDescr) +
                  "groups.WPGID as ObjParentGID, '0003' as ObjType, alcPMWPsInterfaceToAMP.AMPId as ObjPos, " +
                  string.Format("(Select Sum(IsNull(Value,0)) From alcPMMeasurementWPs Where (alcPMMeasurementWPs.WPGID = alcPMWPsInterfaceToAMP.WPGID) and (alcPMMeasurementWPs.ProjGID = '{0}')) as Qnt, ", ProjGID) +
                    string.Format("'{0}' as MSRMNTGID, '{0}' as SheetGID, '{0}' as MSRMNTMCGID, '{0}' as MSRMNTOwnerGID,", Guid.Empty.ToString()) +
                    "0 as MSRMNTColor, 0 as MeasurementVisible, 0 as MSRMNTType, '' as MSRMNTLabel " +
                  "From alcPMWPsInterfaceToAMP " +
                  string.Format("Inner Join P_YM On (alcPMWPsInterfaceToAMP.AMPId = P_YM.SATIRID) and (P_YM.PROJEID = {0}) ", AMPProjId) +
                  string.Format("Inner Join P_BFPOZ On (P_BFPOZ.PROJEID = P_YM.PROJEID) and (P_BFPOZ.POZID = P_YM.POZID) and (P_BFPOZ.KITAPID = P_YM.KITAPID) and (P_BFPOZ.PROJEID = {0}) ", AMPProjId) +
                "Inner Join alcPMWPsInterfaceToAMP as groups On (groups.AMPId = P_YM.PARENTID) " +
                "Left Join D_BFPOZBIRIM ON (P_BFPOZ.BIRIMID = D_BFPOZBIRIM.BIRIMID) " +
                  string.Format("Where (alcPMWPsInterfaceToAMP.ProjGID = '{0}') and (alcPMWPsInterfaceToAMP.WPType = {1}) and (groups.WPType = {2}) and (P_YM.PARENTID in ({3}))",
                    ProjGID, WPType, GroupType, GRUPS) +

                " UNION " +
                "Select NEWID(), cast(MSRMNTDescr as nvarchar(500)), cast('' as nvarchar(10)), null, alcPMMeasurementWPs.WPGID, '00MM',0, Value, alcPMMeasurements.MSRMNTGID, alcPMMeasurements.MSRMNTDRNGGID, " +
                    "alcPMMeasurements.MSRMNTMCGID, alcPMMeasurements.MSRMNTOwnerGID, alcPMMeasurements.MSRMNTColor, 0, alcPMMeasurements.MSRMNTType, alcPMMeasurements.MSRMNTLabel " +
                "From alcPMWPsInterfaceToAMP " +
                  string.Format("Inner Join P_YM On (alcPMWPsInterfaceToAMP.AMPId = P_YM.SATIRID) and (P_YM.PROJEID = {0}) ", AMPProjId) +
                "Inner Join alcPMMeasurementWPs On (alcPMWPsInterfaceToAMP.WPGID = alcPMMeasurementWPs.WPGID) " +
                  string.Format("Inner Join alcPMMeasurements On (alcPMMeasurements.MSRMNTGID = alcPMMeasurementWPs.MSRMNTGID) and (alcPMMeasurements.MSRMNTProjGID = '{0}') ", ProjGID) +
                  string.Format("Where (alcPMMeasurements.MSRMNTOwnerGID = '{0}') and (alcPMMeasurementWPs.ProjGID = '{1}') and (alcPMWPsInterfaceToAMP.ProjGID = '{1}') and (alcPMMeasurementWPs.WPGID <> '{2}') and (P_YM.PARENTID in ({3})) ",
                                      MSRMNTOwnerGID, ProjGID, Guid.Empty.ToString(), GRUPS) +
                ") select * from WBSMeasurementsTree";
      DataTable dt = Datastore.CreateAndLoadDatatable(DataItem.WBSData.ToString(), comm, txn);
      // Only these columns can be edited in the returned tree.
      ilLIB.SetColumnsToEditable(dt, "MeasurementVisible;Qnt;WPDescr");
      return dt;
    }

    /// <summary>
    /// Load project WBS
    /// </summary>
    public override DataTable LoadWBS(Guid operationId, object prms, object txn = null) {

      // When prms is not null, only a single item row is loaded. If there is no WPGID token, the
      // filter is left out and every item in the project is returned.
      if (prms != null) { // Load an individual WP
        // prms is a string containing token:value pairs separated by ';'
        // Example: "WPGID:asgdf-rrhjg-22123-fgret;"
        string cond = "";
        string WPGIDtoken = ilLIB.ReadToken("WPGID", prms.ToString(), ";");
        if (WPGIDtoken != "")
          cond += string.Format(" (alcPMWPsInterfaceToAMP.WPGID = '{0}')", (WPGIDtoken ?? "").Replace("'", "''"));
        string comm = string.Format("Select alcPMWPsInterfaceToAMP.WPGID, " +
                        string.Format("({0}) as WPDescr, ", GetWPDescr) +
                        "D_BFPOZBIRIM.BIRIM as WPUnit, P_BFPOZ.FKURUM as WPPrice, groups.WPGID as ObjParentGID, '0003' as ObjType, alcPMWPsInterfaceToAMP.AMPId as ObjPos, '{0}' as WPProjGID " +
                      "From alcPMWPsInterfaceToAMP " +
                      string.Format("Inner Join P_YM On (P_YM.SATIRID = alcPMWPsInterfaceToAMP.AMPId) and (P_YM.PROJEID = {0}) ", AMPProjId) +
                      string.Format("Inner Join P_BFPOZ On (P_BFPOZ.PROJEID = P_YM.PROJEID) and (P_BFPOZ.POZID = P_YM.POZID) and (P_BFPOZ.KITAPID = P_YM.KITAPID) and (P_BFPOZ.PROJEID = {0}) ", AMPProjId) +
                        "Inner Join (select WPGID,AMPId from alcPMWPsInterfaceToAMP as grps Where grps.WPType = " + GroupType + ") as groups On (groups.AMPId = P_YM.PARENTID) " +
                        "Left Join D_BFPOZBIRIM ON (P_BFPOZ.BIRIMID = D_BFPOZBIRIM.BIRIMID) " +
                      "Where (alcPMWPsInterfaceToAMP.ProjGID = '{0}') and (alcPMWPsInterfaceToAMP.WPType = {1}) {2}",
                  ProjGID, WPType, cond != "" ? " and " + cond : "");
        return Datastore.CreateAndLoadDatatable(DataItem.WBSTableRow.ToString(), comm, txn); // Service assumes that "WPGID" will be the unique key, relevant only in case of grids
      }

      // The full tree - groups and items
      string cmd = string.Format(string.Format("Select alcPMWPsInterfaceToAMP.WPGID, ({0}) as WPDescr, '' as WPUnit, ", GetGroupDescr) +
                        "cast(null as float) as WPPrice, groups.WPGID as ObjParentGID, '0002' as ObjType, alcPMWPsInterfaceToAMP.AMPId as ObjPos, '{0}' as WPProjGID " +
                      "From alcPMWPsInterfaceToAMP " +
                      string.Format("Inner Join ({1}) P_GRUP On (P_GRUP.SATIRID = alcPMWPsInterfaceToAMP.AMPId) and (P_GRUP.PROJEID = {0}) ", AMPProjId, P_GRUP) +
                      "Left Outer Join (select WPGID,AMPId from alcPMWPsInterfaceToAMP as grps Where grps.WPType = " + GroupType + ") as groups On (groups.AMPId = P_GRUP.PARENTID) " +
                      string.Format("Where (alcPMWPsInterfaceToAMP.ProjGID = '{0}') and (alcPMWPsInterfaceToAMP.WPType = {1}) UNION ", ProjGID, GroupType) +

                      string.Format("Select alcPMWPsInterfaceToAMP.WPGID, ({0}) as WPDescr, D_BFPOZBIRIM.BIRIM as WPUnit, P_BFPOZ.FKURUM as WPPrice, ", GetWPDescr) +
                        "groups.WPGID as ObjParentGID, '0003' as ObjType, alcPMWPsInterfaceToAMP.AMPId as ObjPos, '{0}' as WPProjGID " +
                      "From alcPMWPsInterfaceToAMP " +
                      string.Format("Inner Join P_YM On (P_YM.SATIRID = alcPMWPsInterfaceToAMP.AMPId) and (P_YM.PROJEID = {0}) ", AMPProjId) +
                      string.Format("Inner Join P_BFPOZ On (P_BFPOZ.PROJEID = P_YM.PROJEID) and (P_BFPOZ.POZID = P_YM.POZID) and (P_BFPOZ.KITAPID = P_YM.KITAPID) and (P_BFPOZ.PROJEID = {0}) ", AMPProjId) +
                        "Inner Join (select WPGID,AMPId from alcPMWPsInterfaceToAMP as grps Where grps.WPType = " + GroupType + ") as groups On (groups.AMPId = P_YM.PARENTID) " +
                        "Left Join D_BFPOZBIRIM ON (P_BFPOZ.BIRIMID = D_BFPOZBIRIM.BIRIMID) " +
                      string.Format("Where (alcPMWPsInterfaceToAMP.ProjGID = '{0}') and (alcPMWPsInterfaceToAMP.WPType = {1}) and (P_YM.PARENTID in ({3}))",
                        ProjGID, WPType, GroupType, GRUPS),
                  ProjGID);
      return Datastore.CreateAndLoadDatatable(DataItem.WBSTableRow.ToString(), cmd, txn); // Service assumes that "WPGID" will be the unique key, relevant only in case of grids
    }

    /// <summary>
    /// Sheet deletion hook to support cascade delete
    /// </summary>
    public override string OnDeleteSheet(Guid sheetGID) {
      // The sheet's measurements are found through MSRMNTDRNGGID. Only their interface rows are
      // deleted here, and the caller runs the returned SQL.
      string selMSrmnts = string.Format("(Select MSRMNTGID From alcPMMeasurements Where (MSRMNTDRNGGID = '{0}') and (MSRMNTProjGID = '{1}'))", sheetGID, ProjGID);
      string cmd = string.Format("Delete From alcPMmeasurementsInterfaceToAMP Where (MSRMNTGID in {0} and (ProjGID = '{1}')) ", selMSrmnts, ProjGID);
      // measurementWPs, etc will be deleted by cascade
      return cmd;
    }

    /// <summary>
    /// Update WP table 
    /// </summary>
    public override void UpdateWPsTable(Guid operationId) {

      // Remove "NA" work packages whcih have been deleted from AMP 
      string cmd = string.Format("Delete From alcPMWPsInterfaceToAMP Where (WPType = {0}) and (AMPId Not In (Select SATIRID From P_YM Where (PROJEID = {2})) and (ProjGID = '{1}'))", WPType, ProjGID, AMPProjId);
      Datastore.ExecScript(cmd, null);
      // ... remove  measurementWPs - will not cascade
      cmd = string.Format("Delete From alcPMMeasurementWPs Where (ProjGID = '{1}') and (WPGID Not In (Select WPGID From alcPMWPsInterfaceToAMP Where (ProjGID = '{1}') and (WPType = {0})))", WPType, ProjGID);
      Datastore.ExecScript(cmd, null);
      // ... remove measurements - deletes measurementWPs by cascade
      cmd = string.Format("Delete From alcPMMeasurementsInterfaceToAMP Where (ProjGID = '{1}') and (WPGID Not In (Select WPGID From alcPMWPsInterfaceToAMP Where WPType = {0}))", WPType, ProjGID);
      Datastore.ExecScript(cmd, null);

      // Find any new WPs created in AMP since the last update. To do this use the following logic:
      //    Find items in P_YM which are not referenced in wpInterface
      cmd = string.Format("Select SATIRID From P_YM Where (PROJEID = {2}) and (SATIRID Not In (Select AMPId From alcPMWPsInterfaceToAMP Where (ProjGID = '{1}') and (WPType = {0})))",
                WPType, ProjGID, AMPProjId);
      DataTable dtWPsNew = Datastore.CreateAndLoadDatatable("temp", cmd);
      // .. if found, add them
      if (dtWPsNew.Rows.Count > 0) {
        // get a blank table
        cmd = string.Format("Select * From alcPMWPsInterfaceToAMP Where (AMPId = 0) and (ProjGID = '{0}')", ProjGID);
        DataTable dt = Datastore.CreateAndLoadDatatable("alcPMWPsInterfaceToAMP", cmd);
        // fill and update
        foreach (DataRow dr in dtWPsNew.Rows) {
          DataRow drNew = dt.NewRow();
          drNew["ProjGID"] = ProjGID;
          drNew["WPGID"] = Guid.NewGuid();
          drNew["AMPId"] = dr["SATIRID"];
          drNew["WPType"] = WPType;
          dt.Rows.Add(drNew);
        }
        Datastore.UpdateDB(dt, "alcPMWPsInterfaceToAMP", Datastore.GetCommands(dt, "alcPMWPsInterfaceToAMP", "ProjGID,WPGID", "", ""), null);
      }

      // Groups 
      // Remove "NA" work packages whcih have been deleted from AMP 
      cmd = string.Format("Delete From alcPMWPsInterfaceToAMP Where (WPType = {0}) and (AMPId Not In (Select SATIRID From P_GRUP Where (PROJEID = {1})) and (ProjGID = '{2}'))", GroupType, AMPProjId, ProjGID);
      Datastore.ExecScript(cmd, null);

      // Find any new groups created in AMP since the last update. To do this use the following logic:
      //    Find items in P_GRUP which are not referenced in wpInterface
      cmd = string.Format("Select SATIRID From P_GRUP Where (PROJEID = {1}) and (SATIRID Not In (Select AMPId From alcPMWPsInterfaceToAMP Where (WPType = {0}) and (ProjGID = '{2}')))",
                GroupType, AMPProjId, ProjGID);
      dtWPsNew = Datastore.CreateAndLoadDatatable("temp", cmd);
      // .. if found, add them
      if (dtWPsNew.Rows.Count > 0) {
        // get a blank table
        cmd = string.Format("Select * From alcPMWPsInterfaceToAMP Where (AMPId = 0) and (ProjGID = '{0}')", ProjGID);
        DataTable dt = Datastore.CreateAndLoadDatatable("alcPMWPsInterfaceToAMP", cmd);
        // fill and update
        foreach (DataRow dr in dtWPsNew.Rows) {
          DataRow drNew = dt.NewRow();
          drNew["ProjGID"] = ProjGID;
          drNew["WPGID"] = Guid.NewGuid();
          drNew["AMPId"] = dr["SATIRID"];
          drNew["WPType"] = GroupType;
          dt.Rows.Add(drNew);
        }
        Datastore.UpdateDB(dt, "alcPMWPsInterfaceToAMP", Datastore.GetCommands(dt, "alcPMWPsInterfaceToAMP", "ProjGID,WPGID", "", ""), null);
      }

    }

    /// <summary>
    /// Hook to handle AMP specific updates for denormalization and calculated fields, etc. after a measurement sheet is saved
    /// </summary>
    /// <param name="projectDomain">The Project measurement domain</param>
    /// <param name="msrmnt">the Measurement object which has just been saved</param>
    public override void AfterMeasurementSave(IProjectDomain projectDomain, IMeasurement msrmnt, object txn) {
      ampIntfc.ampInterface intfc = new ampIntfc.ampInterface();
      intfc.AfterMeasurementSave(projectDomain, msrmnt, txn, ProjGID, Datastore);
    }

    /// <summary>
    /// Hook to handle/prevent updates of WP data
    /// Do not allow INSERTS or UPDATES and DELETES
    /// </summary>
    protected override void RowUpdatingMeasurementWPs(System.Data.Common.RowUpdatingEventArgs e, object txn) {
      // Only updates are checked. Inserts and deletes pass through. The update fails unless the
      // row's WPGID exists exactly once for this project.
      if (e.StatementType == StatementType.Update) {
        DataTable temp = new DataTable("temp");
        Datastore.FillDataTable(txn, temp, string.Format("Select WPGID From alcPMWPsInterfaceToAMP Where (WPGID = '{0}') and (ProjGID = '{1}')", e.Row["WPGID", DataRowVersion.Default], ProjGID));
        if (temp.Rows.Count != 1)
          ilLIB.MessageExceptionRsrc("MeasurementWorkItemNotFound");
      }
    }

    /// <summary>
    /// Save a the given table back to the project datastore
    /// </summary>
    public override void SaveWBS(Guid operationId, DataTable dt, object prms, object txn) {
    }

    /// <summary>
    /// Import WBS from a "raw" AMP project file - bypasses loading into repository
    /// </summary>
    /// <param name="operationId">Operation id</param>
    /// <param name="projectCode">Project code for the new project</param>
    /// <param name="fileName">File from which to load WBS</param>
    /// <returns>True - indicates success</returns>
    public override bool ImportProject(Guid operationId, string projectCode, string fileName) {
      string ProjId = AMPProjId.ToString();
      DataTable dt = Datastore.CreateAndLoadDatatable(DataItem.AMPProject.ToString(), string.Format("Select * From alcPMProjects Where ProjCode = '{0}'", ProjId));
      // An import is rejected if a project with the host ProjId already exists, since ProjCode
      // would otherwise be duplicated.
      if (dt.Rows.Count != 0) ilLIB.MessageExceptionRsrc("ProjectCodeAlreadyExists");

      // Set up new datastore spec
      DatastoreSpec dsSpecTemp = new DatastoreSpec();
      // The file is opened through a temporary Services instance in import mode, separate from
      // this datastore.
      dsSpecTemp.AppMode = ApplicationMode.EmdedWBSImport;
      dsSpecTemp.ProjectsDBPassword = "<projects-db-password>";
      dsSpecTemp.Filename = fileName;
      Services SSServicesTemp = new Services(new ExnDataStores { Proj = dsSpecTemp });
      Guid projGID = SSServicesTemp.ProjectsHostServices.InitProject(operationId, Guid.Empty);
      if (projGID == Guid.Empty) ilLIB.MessageExceptionRsrc("Problem loading project");
      Guid newProjGID = Guid.NewGuid();
      DataSet dsTemp = SSServicesTemp.ProjectsHostServices.LoadProjectTables(operationId, projGID, newProjGID, "ExportingProject");
      // Add WPs interface table - remap Group/Item Ids with DT id to repository ids
      string[] tables = new string[] { DBTbl.ProjInfo.ToString(), "alcPMWPsInterfaceToAMP" };
      foreach (string table in tables) {
        // The file's tables have no ProjGID column. One is added and set to the new project's GID,
        // so the save can key the rows.
        dt = SSServicesTemp.ProjectsHostServices.Datastore.CreateAndLoadDatatable(table, string.Format("Select * From {0}", table));
        dt.Columns.Add("ProjGID", typeof(Guid));
        dt.TableName = table;
        AlterProjGID(dt, "ProjGID", newProjGID, true);
        dsTemp.Tables.Add(dt);
      }
      // Patch project info
      dsTemp.Tables["alcPMProjects"].Rows[0]["ProjCode"] = ProjId;
      dsTemp.Tables["alcPMProjects"].Rows[0]["ProjTitle"] = ProjId;
      // Save fully loaded project - will remap global IDs as required
      SaveProjectTables(operationId, dsTemp, "ImportingProject", null);

      return true;
    }

    /// <summary>
    /// Hook into database saving to intervene save operation for WBS projects stored in a database
    /// </summary>
    public override void SaveProjectTablesExtra(Guid operationId, DataSet ds, object prms, object extraPrms, object txn) {
      base.SaveProjectTablesExtra(operationId, ds, prms, extraPrms, txn);

      string[] tables = new string[] { DBTbl.ProjInfo.ToString(), "alcPMWPsInterfaceToAMP" };
      // The project info table and the WP interface table are written after the base save. The
      // remapping script below acts on the rows written here.
      foreach (string table in tables)
        Datastore.UpdateDB(ds.Tables[table], table, Datastore.GetCommands(ds.Tables[table], table, "", "", ""), txn);

      // Clear out unknown WP reference - to match measurements table where all measurements under the project were deleted during import
      string projGID = ds.Tables["alcPMProjects"].Rows[0]["ProjGID"].ToString();
      // Replace WPs that now point to different WP IDs
      string cmd = string.Format("Delete From alcPMWPsInterfaceToAMP Where (ProjGID = '{0}') and (WPType = 1) and (AMPId Not In (Select HYMID From DT_HYM2KHYM_KMPOZLIST Where (PROJEID = {1}) and (DT_HYM2KHYM_KMPOZLIST.WPTYPE = 1))) GO\n" +
                          "Delete From alcPMWPsInterfaceToAMP Where (ProjGID = '{0}') and (WPType = 2) and (AMPId Not In (Select HYMID From DT_HYM2KHYM_KMPOZLIST Where (PROJEID = {1}) and (DT_HYM2KHYM_KMPOZLIST.WPTYPE = 2))) GO\n" +
                          "Update      alcPMWPsInterfaceToAMP Set AMPId = (Select KHYMID From DT_HYM2KHYM_KMPOZLIST Where (PROJEID = {1} and (DT_HYM2KHYM_KMPOZLIST.WPTYPE = 1)) and (HYMID = AMPId)) Where (ProjGID = '{0}') and (WPType = 1) GO\n" +
                          "Update      alcPMWPsInterfaceToAMP Set AMPId = (Select KHYMID From DT_HYM2KHYM_KMPOZLIST Where (PROJEID = {1} and (DT_HYM2KHYM_KMPOZLIST.WPTYPE = 2)) and (HYMID = AMPId)) Where (ProjGID = '{0}') and (WPType = 2)",
                          projGID, AMPProjId);
      // Each script is separated by GO, so the two deletes finish before the two updates remap
      // AMPId. If the updates ran first, the HYMID lookups would no longer match, and rows that
      // should be deleted would survive.
      Datastore.ExecMultipleScripts(cmd, txn);
    }

    /// <summary>
    /// Get results from DataOp service - at client side call to DataOp service
    /// </summary>
    /// <param name="prms">The parameter block to pass to the DataOp service</param>
    /// <returns>A Datatable result set after processing the parameters passed into the service</returns>
    public override DataTable DataOp(object prms) {
      ampIntfc.ampInterface intfc = new ampIntfc.ampInterface();
      return intfc.DataOp(Datastore, ProjGID, prms);
    }

  }
}
