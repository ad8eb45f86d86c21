/*
 * Holds the SMBIOS system, chassis, board, processor and BIOS details of one machine, each text
 * value paired with an int property of the same name plus Man, and wraps a counted list in the
 * ResultInfo envelope.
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
    public class SmBios
    {
        /// <summary>
        /// Each string field has a companion int directly after it whose name adds Man, for example
        /// Manufacturer and ManufacturerMan, so a new field should keep the same pairing.
        /// </summary>
        public string Manufacturer { get; set; }
        /// <summary>
        /// The Man companions are plain ints, and their values are not defined here.
        /// </summary>
        public int ManufacturerMan { get; set; }
        public string ProductName { get; set; }
        public int ProductNameMan { get; set; }
        public string Version { get; set; }
        public int VersionMan { get; set; }
        public string SysSerialNumber { get; set; }
        public int SysSerialNumberMan { get; set; }
        public string ChassisSerialNum { get; set; }
        public int ChassisSerialNumMan { get; set; }
        public string ChassisAssetTag { get; set; }
        public int ChassisAssetTagMan { get; set; }
        /// <summary>
        /// Speeds and sizes are strings, unlike the int companions beside them, so compare them
        /// only after parsing.
        /// </summary>
        public string ExtBusSpeed { get; set; }
        public int ExtBusSpeedMan { get; set; }
        public string MaxMemModSize { get; set; }
        public int MaxMemModSizeMan { get; set; }
        public string MemSlots { get; set; }
        public int MemSlotsMan { get; set; }
        public string ChassisManuf { get; set; }
        public int ChassisManufMan { get; set; }
        public string ChassisType { get; set; }
        public int ChassisTypeMan { get; set; }
        public string ChassisVer { get; set; }
        public int ChassisVerMan { get; set; }
        public string MbManf { get; set; }
        public int MbManfMan { get; set; }
        public string MbProduct { get; set; }
        public int MbProductMan { get; set; }
        public string MbVersion { get; set; }
        public int MbVersionMan { get; set; }
        public string MbSerial { get; set; }
        public int MbSerialMan { get; set; }
        public string ProcFamily { get; set; }
        public int ProcFamilyMan { get; set; }
        public string ProcManuf { get; set; }
        public int ProcManufMan { get; set; }
        public string ProcVersion { get; set; }
        public int ProcVersionMan { get; set; }
        public string ProcMaxSpeed { get; set; }
        public int ProcMaxSpeedMan { get; set; }
        public string ProcCrntSpeed { get; set; }
        public int ProcCrntSpeedMan { get; set; }
        public string BiosVender { get; set; }
        public int BiosVenderMan { get; set; }
        public string BiosVersion { get; set; }
        public int BiosVersionMan { get; set; }
        /// <summary>
        /// BiosReleaseDate is text, not a DateTime.
        /// </summary>
        public string BiosReleaseDate { get; set; }
        public int BiosReleaseDateMan { get; set; }
    }

    public class SmBiosList : ResultInfo
    {
        public int Total { get; set; }
        /// <summary>
        /// The list property is named SmBioss, with a double s.
        /// </summary>
        public IList<SmBios> SmBioss { get; set; }
    }
}
