/*
 * File or folder entry whose SizeDisplayStr is computed on each read by ByteConverter.ToPrettySize
 * from Size.
 */
using Belnetia.Pridavex.Api.Helpers;

namespace Belnetia.Pridavex.Api.Models
{
    public class UserProfileFileSystemObject
    {
        public string Name { get; set; }
        public long Size { get; set; }
        public string SizeDisplayStr
        {
            get {
                return ByteConverter.ToPrettySize(Size, 0);
            }
        }
        public string LastUpload { get; set; }
        public bool IsFolder { get; set; }
    }
}
