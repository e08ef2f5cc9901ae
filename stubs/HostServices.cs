// Stand-in for HostServices and HostServices.Service, the measurement tool's host framework: the
// generic project services over one datastore, and the measurement that the host hands in.
using System;
using System.Data;
using ILVSLib.Datastores;

namespace HostServices {
  public interface IProjectDomain { }

  public interface IMeasurement {
    Guid MSRMNTGID { get; }
    double Count { get; }
    double Width { get; }
    double Length { get; }
    string Formula { get; }
  }

  // The measurement the host hands to its hooks once it has been saved.
  public class Measurement : IMeasurement {
    public Guid MSRMNTGID { get; set; }
    public double Count { get; set; }
    public double Width { get; set; }
    public double Length { get; set; }
    public string Formula { get; set; }
  }

  public class ProjectsHostServices {
    protected DatastoreSpec dsSpec;
    Datastore m_Datastore;

    public ProjectsHostServices(DatastoreSpec dsSpec) {
      this.dsSpec = dsSpec;
    }

    public Datastore Datastore {
      get { return m_Datastore ?? (m_Datastore = new Datastore(dsSpec)); }
    }

    public string ProjGID { get; private set; }

    public void SetProjGID(Guid projGID) {
      ProjGID = projGID.ToString();
    }

    // Opens the project that the datastore holds (projGID, or its one project when empty).
    public virtual Guid InitProject(Guid operationId, Guid projGID) {
      DataTable dt = Datastore.CreateAndLoadDatatable("alcPMProjects", "Select ProjGID From alcPMProjects Where (@p0 = @p1) or (ProjGID = @p0)", null, projGID, Guid.Empty);
      if (dt.Rows.Count == 0) return Guid.Empty;
      SetProjGID(new Guid(dt.Rows[0][0].ToString()));
      return new Guid(ProjGID);
    }

    public void SetupNewProject(Guid projGID, string projDescr, string projCode, string projTitle, object txn) {
      Datastore.ExecScript("Insert Into alcPMProjects (ProjGID, ProjDescr, ProjCode, ProjTitle) Values (@p0, @p1, @p2, @p3)", txn, projGID, projDescr, projCode, projTitle);
      SetProjGID(projGID);
    }

    // Sets the GID column of every row to projGID; asNew marks the rows as new, to be inserted.
    public void AlterProjGID(DataTable dt, string column, Guid projGID, bool asNew) {
      foreach (DataRow dr in dt.Rows)
        dr[column] = dt.Columns[column].DataType == typeof(Guid) ? (object)projGID : projGID.ToString();
      if (!asNew) return;
      dt.AcceptChanges();
      foreach (DataRow dr in dt.Rows) dr.SetAdded();
    }

    // The project's tables, re-keyed to newProjGID and marked new.
    public DataSet LoadProjectTables(Guid operationId, Guid projGID, Guid newProjGID, object prms) {
      DataTable dt = Datastore.CreateAndLoadDatatable("alcPMProjects", "Select * From alcPMProjects Where ProjGID = @p0", null, projGID);
      AlterProjGID(dt, "ProjGID", newProjGID, true);
      DataSet ds = new DataSet();
      ds.Tables.Add(dt);
      return ds;
    }

    // Saves the project's tables, and then what SaveProjectTablesExtra adds, in one transaction.
    public void SaveProjectTables(Guid operationId, DataSet ds, object prms, object extraPrms) {
      using (var txn = Datastore.BeginTransaction()) {
        DataTable dt = ds.Tables["alcPMProjects"];
        Datastore.UpdateDB(dt, "alcPMProjects", Datastore.GetCommands(dt, "alcPMProjects", "ProjGID", "", ""), txn);
        SaveProjectTablesExtra(operationId, ds, prms, extraPrms, txn);
        txn.Commit();
      }
    }

    public virtual void SaveProjectTablesExtra(Guid operationId, DataSet ds, object prms, object extraPrms, object txn) {
    }
  }
}

namespace HostServices.Service {
  public static class ProjectsService {
    // Name of the resource holding a plug-in's part of the projects database script
    public const string ProjectsDB = "ProjectsDB";
  }

  public class ExnDataStores {
    public DatastoreSpec Proj;
  }

  public class Services {
    public Services(ExnDataStores dataStores) {
      ProjectsHostServices = new ProjectsHostServices(dataStores.Proj);
    }

    public ProjectsHostServices ProjectsHostServices { get; private set; }
  }
}
