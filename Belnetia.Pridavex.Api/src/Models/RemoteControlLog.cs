/*
 * One remote control session row: numeric start and last-active times, the last logged-on user,
 * and type, admin, status and duration as strings.
 */
using System;

namespace Belnetia.Pridavex.Api.Models
{
    public class RemoteControlLog
    {
        public long StartTime { get; set; }
        public long LastActiveTime { get; set; }
        public string LastLoggedOnUser { get; set; }
        public string Type { get; set; }
        public string AdminName { get; set; }
        public string Status { get; set; }
        public string Duration { get; set; }

    }
}
