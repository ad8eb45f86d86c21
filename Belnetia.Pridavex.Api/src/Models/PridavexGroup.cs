/*
 * Links a machine group to its parent group and organization by decimal keys.
 */
using System.Web;


namespace Belnetia.Pridavex.Api.Models
{
    public class PridavexGroup
    {
        public decimal MachGroupGuid { get; set; } 
        public decimal ParentGroupGuid { get; set; }
        public decimal OrgFK { get; set; }
    }
}
