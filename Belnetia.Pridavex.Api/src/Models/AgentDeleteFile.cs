/*
 * Request body naming an agent, a relative path and the item to delete there.
 */
using Belnetia.Pridavex.Common.Models;
using Newtonsoft.Json;


namespace Belnetia.Pridavex.Api.Models
{
  public class AgentDeleteFile
  {
    public string AgentGuid { get; set; }
    public string RelativePath { get; set; }
    public string ItemToDelete { get; set; }
  }

}
