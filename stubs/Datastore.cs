// Stand-in for ILVSLib.Datastores, the host's data layer. SQL Server can't be had here, so the
// Datastore runs the given T-SQL on PostgreSQL (Npgsql), after a script that makes PostgreSQL take it.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Npgsql;

namespace ILVSLib.Datastores {
  public enum ApplicationMode { AMPIntegration, EmdedWBSImport }

  public class DatastoreSpec {
    // The connection setting that stubs/services.sh exports.
    public string ConnectionString = Environment.GetEnvironmentVariable("AMPSS_DB");
    public string ServiceSpecificFlags = "";
    public ApplicationMode AppMode;
    public string ProjectsDBPassword;
    // The raw project file: for the stand-in an SQL script, loaded into a schema of its own.
    public string Filename;
  }

  public class Datastore {
    // T-SQL names and operators that the given SQL uses; run on a database that lacks them.
    const string TSqlScript = @"Create Schema If Not Exists dbo;
Create Or Replace Function dbo.newid() Returns varchar Language sql As 'Select gen_random_uuid()::varchar';
Create Or Replace Function dbo.isnull(anycompatible, anycompatible) Returns anycompatible Language sql As 'Select coalesce($1, $2)';
Do $$ Begin Create Operator dbo.+ (LeftArg = text, RightArg = text, Function = textcat); Exception When duplicate_function Then Null; End $$;
Do $$ Begin Create Domain dbo.uniqueidentifier As varchar(36); Exception When duplicate_object Then Null; End $$;";
    readonly NpgsqlConnection conn;
    List<string> schemaTables;

    public Datastore(DatastoreSpec spec, string database = null) {
      NpgsqlConnectionStringBuilder csb = new NpgsqlConnectionStringBuilder(spec.ConnectionString) { SearchPath = "public,dbo" };
      if (database != null) csb.Database = database;
      conn = new NpgsqlConnection(csb.ToString());
      conn.Open();
      if ((bool)CreateAndLoadDatatable("tsql", "Select to_regtype('dbo.uniqueidentifier') Is Null").Rows[0][0]) ExecScript(TSqlScript, null);
      if (spec.Filename != null) {
        string schema = "file_" + Guid.NewGuid().ToString("N");
        ExecScript("Create Schema " + schema + "; Set search_path To " + schema + ", public, dbo;\n" + File.ReadAllText(spec.Filename), null);
      }
    }

    NpgsqlCommand Command(string sql, object txn, object[] args) {
      NpgsqlCommand cmd = new NpgsqlCommand(Regex.Replace(sql, @"\bnvarchar\b", "varchar", RegexOptions.IgnoreCase), conn, txn as NpgsqlTransaction);
      for (int i = 0; i < args.Length; i++)
        cmd.Parameters.AddWithValue("p" + i, args[i] is Guid ? args[i].ToString() : args[i] ?? DBNull.Value);
      return cmd;
    }

    public NpgsqlTransaction BeginTransaction() {
      return conn.BeginTransaction();
    }

    public int ExecScript(string script, object txn, params object[] args) {
      using (NpgsqlCommand cmd = Command(script, txn, args)) return cmd.ExecuteNonQuery();
    }

    // Runs the parts of a script that GO separates, one by one.
    public void ExecMultipleScripts(string script, object txn) {
      foreach (string part in Regex.Split(script, @"\bGO[ \t]*(?:\r?\n|$)"))
        if (part.Trim() != "") ExecScript(part, txn);
    }

    public void FillDataTable(object txn, DataTable dt, string sql, params object[] args) {
      new NpgsqlDataAdapter(Command(sql, txn, args)).Fill(dt);
    }

    public DataTable CreateAndLoadDatatable(string name, string sql, object txn = null, params object[] args) {
      DataTable dt = new DataTable(name);
      FillDataTable(txn, dt, sql, args);
      return dt;
    }

    bool SchemaHas(string type, string name) {
      if (schemaTables == null)
        schemaTables = CreateAndLoadDatatable("schema", "Select table_type || ':' || lower(table_name) From information_schema.tables Where table_schema = Any(current_schemas(false))")
          .Rows.Cast<DataRow>().Select(dr => dr[0].ToString()).ToList();
      return schemaTables.Contains(type + ":" + name.ToLower());
    }

    public bool TableExists(string name) { return SchemaHas("BASE TABLE", name); }
    public bool ViewExists(string name) { return SchemaHas("VIEW", name); }
    public void ClearSchemaTables() { schemaTables = null; }

    // An adapter whose commands write the table's columns: inserts always, updates and deletes by the
    // key columns given. Columns in skipColumns or identityColumn are not written.
    public NpgsqlDataAdapter GetCommands(DataTable dt, string table, string keys, string skipColumns, string identityColumn) {
      string[] skip = (skipColumns + "," + identityColumn).Split(',');
      string[] cols = dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).Where(c => !skip.Contains(c, StringComparer.OrdinalIgnoreCase)).ToArray();
      string[] keyCols = keys.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
      string where = " Where " + string.Join(" and ", keyCols.Select(k => k + " = @o_" + k));
      NpgsqlDataAdapter da = new NpgsqlDataAdapter();
      da.InsertCommand = AdapterCommand(string.Format("Insert Into {0} ({1}) Values ({2})", table, string.Join(", ", cols), string.Join(", ", cols.Select(c => "@" + c))), cols, new string[0]);
      if (keyCols.Length > 0) {
        da.UpdateCommand = AdapterCommand("Update " + table + " Set " + string.Join(", ", cols.Select(c => c + " = @" + c)) + where, cols, keyCols);
        da.DeleteCommand = AdapterCommand("Delete From " + table + where, new string[0], keyCols);
      }
      // GIDs are kept as text
      da.RowUpdating += (s, e) => {
        foreach (NpgsqlParameter p in e.Command.Parameters)
          if (p.Value is Guid) p.Value = p.Value.ToString();
      };
      return da;
    }

    NpgsqlCommand AdapterCommand(string sql, string[] cols, string[] keyCols) {
      NpgsqlCommand cmd = new NpgsqlCommand(sql, conn);
      foreach (string c in cols) cmd.Parameters.Add(new NpgsqlParameter { ParameterName = c, SourceColumn = c });
      foreach (string k in keyCols) cmd.Parameters.Add(new NpgsqlParameter { ParameterName = "o_" + k, SourceColumn = k, SourceVersion = DataRowVersion.Original });
      return cmd;
    }

    public void UpdateDB(DataTable dt, string table, DbDataAdapter da, object txn) {
      foreach (DbCommand cmd in new DbCommand[] { da.InsertCommand, da.UpdateCommand, da.DeleteCommand })
        if (cmd != null) cmd.Transaction = txn as NpgsqlTransaction;
      da.Update(dt);
    }
  }
}
