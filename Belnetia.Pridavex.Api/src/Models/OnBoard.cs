/*
 * Holds the type and description of one onboard device, with no agent id and no list wrapper.
 */
using System.Web;
using Pridavex.Commons.DataAccess.ADO;
using NLog;
using Belnetia.Pridavex.Common;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
    public class OnBoard
    {
        public string DeviceType { get; set; }
        public string Description { get; set; }
    }
}
