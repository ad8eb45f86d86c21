/*
 * Describes one partition of an agent's disks and a counted list of partitions in the ResultInfo
 * envelope.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Pridavex.Commons.DataAccess.ADO;
using NLog;
using Belnetia.Pridavex.Common;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
    public class DiskPartition
    {
        public string PartitionName { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// DiskIndex ties the partition to a disk by number only; no object reference links
        /// DiskPartition to Disk.
        /// </summary>
        public int DiskIndex { get; set; }
        public int PartitionIndex { get; set; }
        public int SizeMb { get; set; }
        /// <summary>
        /// IsPrimary, IsBootable and IsActiveBootPartition are ints rather than bools, so a client
        /// tests them against zero.
        /// </summary>
        public int IsPrimary { get; set; }
        public int IsBootable { get; set; }
        public int IsActiveBootPartition { get; set; }
        public int Health { get; set; }
        public int FragmentationLevel { get; set; }
        public string AgentGuid { get; set; }
    }

    public class DiskPartitionList : ResultInfo
    {
        public int Total { get; set; }
        public IList<DiskPartition> DiskPartitions { get; set; }
    }
}
