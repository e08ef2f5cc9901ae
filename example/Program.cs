// The host's part: creates the plug-in's three services from a spec and the service flags, starts
// them, opens the project and prints its WBS and its WBS with measurements.
using System;
using System.Data;
using System.Linq;
using ILVSLib;
using ILVSLib.Datastores;
using ampSSHost;

static class Program {
  static void Main(string[] args) {
    DatastoreSpec spec = new DatastoreSpec { ServiceSpecificFlags = args.Length > 0 ? args[0] : "ProjId:1;UserId:5;EmbeddedInAMP:1;" };
    ampSSLibHostServices.LibDBName = "amp_lib";
    ampSSApplicationManagementHostServices.UsersDBName = "amp_users";

    new ampSSLibHostServices(spec).Datastore.ExecScript("Select 1", null);
    ampSSApplicationManagementHostServices users = new ampSSApplicationManagementHostServices(spec);
    users.Initialize();
    Console.WriteLine("User {0} logged in, {1}", users.LoggedInUserId, ilLIB.AppFlags.IsStandAlone ? "standalone" : "embedded in the host");

    ampSSProjectsHostServices projects = new ampSSProjectsHostServices(spec);
    projects.Initialize();
    Console.WriteLine("Project {0}", projects.InitProject(Guid.NewGuid(), Guid.Empty));
    Print("WBS", projects.LoadWBS(Guid.NewGuid(), null));
    Print("WBS with measurements", projects.LoadWBSMeasurementsTree(Guid.NewGuid(), null));
  }

  static void Print(string title, DataTable dt) {
    Console.WriteLine("\n{0}:\n{1}", title, string.Join(" | ", dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
    foreach (DataRow dr in dt.Select("", "ObjType, ObjPos"))
      Console.WriteLine(string.Join(" | ", dr.ItemArray));
  }
}
