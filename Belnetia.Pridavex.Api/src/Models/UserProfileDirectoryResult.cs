/*
 * Directory listing result: the physical and relative paths plus the files and folders the
 * directory contains.
 */
using System.Collections.Generic;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
  public class UserProfileDirectoryResult : ResultInfo
  {
    public string UserProfilesPhysicalPath { get; set; }
    public string RelativePath { get; set; }
    public IList<UserProfileFileSystemObject> Contents { get; set; }
  }
}
