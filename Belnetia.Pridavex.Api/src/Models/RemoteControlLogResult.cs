/*
 * Remote control session rows with a Total count on top of ResultInfo.
 */
using System.Collections.Generic;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
    public class RemoteControlLogResult : ResultInfo
    {
        public int Total { get; set; }
        public IList<RemoteControlLog> Data { get; set; }
    }
}
