/*
 * Provides helpers for Join chains that tolerate null arguments. JoinToRecursive merges two whole
 * chains through Join.JoinChain, so repeated tables combine their ON equalities. JoinToSafe links
 * one join after another, and IsAlreadyJoined walks back from a join through its predecessors
 * looking for a table name.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;

namespace QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers
{
  //---------------------------------------------------------------------------------------------------
  public static class SqlExtensions
  {
    public static Join JoinToRecursive(this Join j1, Join j2)
    {
      if (j1 == null)
        return j2;
      if (j2 == null)
        return j1;
      // The joins of both chains are relinked in place, and the returned last join is the head of
      // the merged chain.
      var safeJ = new Join.JoinChain(j1.GetJoinChain());
      j2.GetJoinChain().ForEach(safeJ.AddJoin);
      return safeJ.LastJoin;
    }

    public static Join JoinToSafe(this Join j1, Join j2)
    {
      if (j1 == null)
        return j2;
      if (j2 == null)
        return j1;
      // JoinTo overwrites j2's predecessor, so any chain that j2 had before is dropped.
      return j1.JoinTo(j2);
    }

    public static bool IsAlreadyJoined(this Join j1, Join j2)
    {
      return j1.IsAlreadyJoined(j2.TableName);
    }

    public static bool IsAlreadyJoined(this Join j, string tableName)
    {
      // iterate trough self, predecessors and check if tablename match
      return j.GetJoinByTableName(tableName) != null;
    }

    private static Join GetJoinByTableName(this Join j, string tableName)
    {
      for (; j != null; j = j.Predecessor)
      {
        // Compares the table name only; aliases are ignored.
        if (j.TableName.Match(tableName))
          return j;
      }
      return null;
    }
  }
}
