/*
 * Legacy remote control entries with a Total count on top of ResultInfo.
 */
using System.Collections.Generic;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
  public class LegacyRemoteControlLogResult : ResultInfo
  {
    public int Total { get; set; }
    public IList<LegacyRemoteControlLog> Data { get; set; }
  }
}
