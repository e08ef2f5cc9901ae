// Stand-in for clsCommonLib, the host's common names of data items and tables.
namespace clsCommonLib {
  public enum DataItem { AMPProject, WBSTableRow, WBSData }
  public enum DBTbl { ProjInfo }
}
