/*
 * Carries a single AgentPatchStatus in Data beside the ResultInfo fields.
 */
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
  public class AgentPatchStatusResult : ResultInfo
  {
    public AgentPatchStatus Data { get; set; }
  }
}
