/*
 * Installed program entries in Data, on top of ResultInfo.
 */
using System.Collections.Generic;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
  public class WindowsAddRemProgResult : ResultInfo
  {
    public IList<WindowsAddRemProg> Data { get; set; }
  }
}
