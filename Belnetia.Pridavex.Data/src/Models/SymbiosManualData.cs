/*
 * Describes one manually entered field: its id, name, sequence and field type.
 */
namespace Belnetia.Pridavex.Data.Models
{
    public class SymbiosManualData
    {
      public decimal Id { get; set; }
      public string FieldName { get; set; }
      public int Sequence { get; set; }
      public string FieldType { get; set; }
    }
}
