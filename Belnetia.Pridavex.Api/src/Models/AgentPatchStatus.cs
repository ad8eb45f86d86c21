/*
 * Patch summary for one agent: a scanned flag, a pending-results count, an init status and counts
 * of installed, missing, pending, failed and total patches.
 */
namespace Belnetia.Pridavex.Api.Models
{
  public class AgentPatchStatus
  {
    public bool PatchScanned { get; set; }
    public int ScanResultsPending { get; set; }
    public int InitStatus { get; set; }
    public int InstalledPatches { get; set; }
    public int MissingApproved { get; set; }
    public int MissingDenied { get; set; }
    public int MissingManual { get; set; }
    public int PendingPatches { get; set; }
    public int UserNotReady { get; set; }
    public int FailedPatches { get; set; }
    public int TotalPatches { get; set; }
  }
}
