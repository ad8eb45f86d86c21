/*
 * Pairs a SQL column name with a join clause string.
 */
namespace Belnetia.Pridavex.Data.Models
{
  public class SymbiosSqlAttributes
  {
    public string ColumnName { get; set; }
    public string JoinClause { get; set; }
  }
}
