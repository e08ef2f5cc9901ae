// Stand-in for ILVSLib, the host's utilities (flags, tokens, messages) and its wait form.
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace ILVSLib {
  public class ilAppFlags {
    public bool IsStandAlone = true;
    public bool DisableDeleteProject, DisableUsersEdit, DisableUserLogin, DisableExportProject, DisableImportProject;
    public bool ShowAboutForm = true, ShowServerName = true;
  }

  public static class ilLIB {
    public static readonly ilAppFlags AppFlags = new ilAppFlags();

    // The value of "token:value" in a string of such pairs that sep separates; "" when absent.
    public static string ReadToken(string token, string str, string sep) {
      string pair = (str ?? "").Split(new[] { sep }, StringSplitOptions.RemoveEmptyEntries)
        .FirstOrDefault(p => p.StartsWith(token + ":", StringComparison.OrdinalIgnoreCase));
      return pair == null ? "" : pair.Substring(token.Length + 1);
    }

    // "Should not happen"
    public static void ThrowExceptionSNH(string message) {
      throw new InvalidOperationException(message);
    }

    // The stand-in has no message resources: the message is the resource name.
    public static void MessageExceptionRsrc(string rsrcName) {
      throw new ApplicationException(rsrcName);
    }

    // The columns listed (';' separated) become editable, the others read-only.
    public static void SetColumnsToEditable(DataTable dt, string columns) {
      string[] editable = columns.Split(';');
      foreach (DataColumn dc in dt.Columns)
        dc.ReadOnly = !editable.Contains(dc.ColumnName, StringComparer.OrdinalIgnoreCase);
    }
  }

  public class ilWaitMessageFrm : Form {
    readonly Label label = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };

    public ilWaitMessageFrm() {
      Controls.Add(label);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      StartPosition = FormStartPosition.CenterScreen;
      Size = new System.Drawing.Size(300, 100);
    }

    public void ShowWait(string caption, string message) {
      Text = caption == "" ? "Please wait" : caption;
      label.Text = message == "" ? "Working..." : message;
      Show();
      Application.DoEvents();
    }

    public void CloseWait() {
      Close();
    }
  }
}
