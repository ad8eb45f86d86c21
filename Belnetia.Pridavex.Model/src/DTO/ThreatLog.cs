/*
 * ThreatLogResult adds a total and a list of ThreatLog rows to ResultInfo. Each row holds an event
 * time as a long, a file name, an infection name, a Guid and a client id.
 */
using System;
using System.Collections.Generic;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Model.DTO
{
    public class ThreatLogResult : ResultInfo
    {
        public int Total { get; set; }
        public IList<ThreatLog> Data { get; set; }
    }

    public class ThreatLog
    {
        public long EventTime { get; set; }
        public string FileName { get; set; }
        public string Infection { get; set; }
        public Guid Id { get; set; }
        public string ClientId { get; set; }
    }
}
