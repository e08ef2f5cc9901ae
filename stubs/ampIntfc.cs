// Stand-in for ampIntfc, the host estimating program's interface library: it keeps the measurement
// interface table (alcPMMeasurementsInterfaceToAMP) that the program reads.
using System;
using System.Data;
using ILVSLib.Datastores;
using HostServices;

namespace ampIntfc {
  public class ampInterface {
    // Writes the saved measurement's rows, one for each of its measurement-WP rows, in place of its older ones.
    public void AfterMeasurementSave(IProjectDomain projectDomain, IMeasurement msrmnt, object txn, string projGID, Datastore datastore) {
      datastore.ExecScript("Delete From alcPMMeasurementsInterfaceToAMP Where (ProjGID = @p0) and (MSRMNTGID = @p1)", txn, projGID, msrmnt.MSRMNTGID);
      datastore.ExecScript("Insert Into alcPMMeasurementsInterfaceToAMP (ProjGID, MSRMNTGID, WPGID, Count, Width, Length, Formula) " +
        "Select ProjGID, MSRMNTGID, WPGID, @p2, @p3, @p4, @p5 From alcPMMeasurementWPs Where (ProjGID = @p0) and (MSRMNTGID = @p1)",
        txn, projGID, msrmnt.MSRMNTGID, msrmnt.Count, msrmnt.Width, msrmnt.Length, msrmnt.Formula);
    }

    // The project's rows of the measurement interface table that match every "Column:Value;" token in prms.
    public DataTable DataOp(Datastore datastore, string projGID, object prms) {
      DataTable dt = datastore.CreateAndLoadDatatable("alcPMMeasurementsInterfaceToAMP", "Select * From alcPMMeasurementsInterfaceToAMP Where ProjGID = @p0", null, projGID);
      foreach (string token in (prms ?? "").ToString().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
        string column = token.Split(':')[0], value = token.Substring(column.Length + 1);
        foreach (DataRow dr in dt.Select())
          if (!string.Equals(dr[column].ToString(), value, StringComparison.OrdinalIgnoreCase)) dr.Delete();
      }
      dt.AcceptChanges();
      return dt;
    }
  }
}
