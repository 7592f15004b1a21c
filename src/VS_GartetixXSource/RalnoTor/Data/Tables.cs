/*
 * Declares the entity classes that Entities maps to SQLite tables, plus the LicenceTypes enum
 * shared with the licence data classes. Keys follow the EF Core convention of class name plus ID.
 * The plain int UserID columns carry no navigation property, so EF creates no foreign key to Users
 * for them.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Gartetix.GartetixX.Log;

namespace Gartetix.GartetixX.Data
{
    /// <summary>
    /// Stored as integers both in EF columns and in the JSON setting, so reordering or inserting
    /// members changes the meaning of saved data.
    /// </summary>
    public enum LicenceTypes
    {
        ReadMaster,
        SupportMaster
    }

    public class User
    {
        /// <summary>
        /// Generated on insert and zero until SaveChanges.
        /// </summary>
        public int UserID { get; set; }
        /// <summary>
        /// No unique index is declared, so several rows may share a name; lookups by name take the
        /// first match.
        /// </summary>
        public string UserName { get; set; }
    }

    public class UserCentralRight
    {
        public int UserCentralRightID { get; set; }
        public int UserID { get; set; }
        public CentralRight Right { get; set; }
    }

    public class LicenceUsage
    {
        public int LicenceUsageID { get; set; }
        /// <summary>
        /// The nullable key together with the navigation below makes the relation to LicenceLog
        /// optional.
        /// </summary>
        public int? LicenceLogID { get; set; }
        public LicenceLog LicenceLog { get; set; }
        public int UserID { get; set; }
        public string LocalIPAddress { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime ClientLastConnectionDate { get; set; }
        public string GartetixUserName { get; set; }
        public bool IsCurrentlyInLaptopMode { get; set; }
        public LicenceTypes LicenceType { get; set; }
        public string ComputerName { get; set; }
        public string SystemFingerprint { get; set; }
        public string LicenceNumber { get; set; }
        public bool IsCollabLicence { get; set; }

        /// <summary>
        /// Computed, not a column. For user u1 on PC1 with ID 5 it yields u1|PC1(5); before the row
        /// is saved the ID shows as 0.
        /// </summary>
        [NotMapped]
        public string LicenceTag => $"{GartetixUserName}|{ComputerName}({LicenceUsageID})";
    }

    public class LicenceLog
    {
        public int LicenceLogID { get; set; }
        public DateTime StartDateTime { get; set; }
        public DateTime? EndDateTime { get; set; }
        public int UserID { get; set; }
        public string PCName { get; set; }
        public LicenceTypes LicenceType { get; set; }
        public string IpAddress { get; set; }
        public bool IsLaptopModus { get; set; }
        public bool WasLaptopModus { get; set; }
        public int RemainingLicencesAtCheckIn { get; set; }
        public bool Unsuccessful { get; set; }
        public bool CleanShutdown { get; set; }
        public bool TakenOfflineByAbsence { get; set; }
        public bool TakenOfflineByAdmin { get; set; }
        public int? TakenOfflineByID { get; set; }
    }

    public class WorkLog
    {
        public int WorkLogID { get; set; }
        public DateTime Date { get; set; }
        /// <summary>
        /// Nullable, unlike the other UserID columns. WorkLogger still fills it from the
        /// environment when no ID is passed.
        /// </summary>
        public int? UserID { get; set; }
        public WorkLogModule Module { get; set; }
        public WorkLogMethod Method { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// A name and value store; XControllerSave keeps the LicenceCoreData JSON in Value.
    /// </summary>
    public class Setting
    {
        public int SettingID { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
