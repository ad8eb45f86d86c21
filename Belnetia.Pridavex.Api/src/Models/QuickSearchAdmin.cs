/*
 * Admin search hit that adds operator and traveler flags, held as strings.
 */
using Belnetia.Pridavex.Api.Models;

namespace Belnetia.Pridavex.Api.Models
{
  public class QuickSearchAdmin : QuickSearch
  {
    public string isOperator { get; set; }
    public string isTraveler { get; set; }
  }
}
