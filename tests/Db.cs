using System;
using System.Data;
using System.IO;
using ILVSLib.Datastores;
using Npgsql;
using Xunit;
using ampSSHost;

// The tests share one PostgreSQL server and one display
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Gives a test a database of its own, holding the host program's tables and sample project.
static class Db {
  public static DatastoreSpec Fresh(string name, string flags = "ProjId:1;UserId:5;") {
    NpgsqlConnectionStringBuilder csb = new NpgsqlConnectionStringBuilder(new DatastoreSpec().ConnectionString) { Database = "postgres" };
    using (NpgsqlConnection conn = new NpgsqlConnection(csb.ToString())) {
      conn.Open();
      new NpgsqlCommand("Drop Database If Exists " + name + " With (Force)", conn).ExecuteNonQuery();
      new NpgsqlCommand("Create Database " + name, conn).ExecuteNonQuery();
    }
    csb.Database = name;
    DatastoreSpec spec = new DatastoreSpec { ConnectionString = csb.ToString(), ServiceSpecificFlags = flags };
    new Datastore(spec).ExecScript(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "amp.sql")), null);
    return spec;
  }

  // The projects services as the host starts them, with the project opened
  public static ampSSProjectsHostServices Open(DatastoreSpec spec, string flags) {
    ampSSProjectsHostServices services = new ampSSProjectsHostServices(new DatastoreSpec { ConnectionString = spec.ConnectionString, ServiceSpecificFlags = flags });
    services.Initialize();
    services.InitProject(Guid.NewGuid(), Guid.Empty);
    return services;
  }

  public static DataTable Rows(ampSSProjectsHostServices services, string sql, params object[] args) {
    return services.Datastore.CreateAndLoadDatatable("rows", sql, null, args);
  }

  public static string WPGID(ampSSProjectsHostServices services, int ampId, int wpType) {
    return Rows(services, "Select WPGID From alcPMWPsInterfaceToAMP Where ProjGID = @p0 and AMPId = @p1 and WPType = @p2", services.ProjGID, ampId, wpType).Rows[0][0].ToString();
  }

  // A measurement on a sheet, with its value on one WP, as the host saves it
  public static Guid AddMeasurement(ampSSProjectsHostServices services, Guid sheet, Guid owner, string wpGID, double value, int id = 1) {
    Guid gid = Guid.NewGuid();
    services.Datastore.ExecScript("Insert Into alcPMMeasurements (MSRMNTGID, MSRMNTProjGID, MSRMNTDRNGGID, MSRMNTMCGID, MSRMNTOwnerGID, MSRMNTId, MSRMNTDescr, MSRMNTColor, MSRMNTType, MSRMNTLabel) " +
      "Values (@p0, @p1, @p2, @p3, @p4, @p5, @p6, 0, 0, '')", null, gid, services.ProjGID, sheet, Guid.Empty, owner, id, "Measurement " + id);
    services.Datastore.ExecScript("Insert Into alcPMMeasurementWPs (ProjGID, MSRMNTGID, WPGID, Value) Values (@p0, @p1, @p2, @p3)", null, services.ProjGID, gid, wpGID, value);
    return gid;
  }

  // ... and the plug-in's hook after the host saved it
  public static Guid SaveMeasurement(ampSSProjectsHostServices services, Guid sheet, string wpGID) {
    Guid gid = AddMeasurement(services, sheet, Guid.Empty, wpGID, 1);
    services.AfterMeasurementSave(null, new HostServices.Measurement { MSRMNTGID = gid }, null);
    return gid;
  }
}
