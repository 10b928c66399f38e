/*
 * Turns a property definition into one AND condition matching the name, unit class and type
 * columns of the given Hpd's Property.
 */
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.Constants;

namespace QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers
{
	public static class SqlHelperExtensions
	{
		public static SqlExpr ToSqlExpression(this PropDef propDef, Hpd database)
		{
			SqlExpr left = (SqlExpr)database.Property.Name == (object)propDef.Name;
			SqlExpr right = (SqlExpr)database.Property.UnitClass == (object)propDef.Unit_Class;
			SqlExpr right2 = (SqlExpr)database.Property.PropType == (object)propDef.Type;
			return (SqlExpr)(left & right & right2);
		}
	}
}
