/*
 * Defines two classes: LicenceCoreData, the machine and licence snapshot, and LicenceXFile, the
 * decrypted licence file content. The snapshot is stored as JSON in a single Settings row named
 * LicenceCoreData. XControllerSave upserts that row and reports success through a ref status,
 * while XControllerDataLoad reads it back or returns an empty object. Both sides use the same name
 * constant, so renaming it leaves existing rows unread.
 */
using System;
using System.Linq;
using System.Text.Json;
using Gartetix.GartetixX.LicenceX;

namespace Gartetix.GartetixX.Data
{
    public class LicenceCoreData
    {
        public string SystemFingerprint { get; set; }
        public string ProcessorName { get; set; }
        public string OSVersion { get; set; }
        public bool OSIs64Bit { get; set; }
        public string WorkgroupOrDomainName { get; set; }
        public string InternetExplorerVersion { get; set; }
        public string ComputerName { get; set; }
        public string Gartetix7PoolLocation { get; set; }
        public string ConnectionString { get; set; }
        public string LocalIPAddress { get; set; }
        public DateTime ClientConnectionDate { get; set; }
        public string GartetixXVersion { get; set; }
        public bool IsCurrentlyInLaptopMode { get; set; }
        public string LicenceNumber { get; set; }
        public string LicenceCustomerName { get; set; }
        /// <summary>
        /// System.Text.Json writes enums as numbers by default, so the stored JSON holds the
        /// LicenceTypes integer.
        /// </summary>
        public LicenceTypes LicenceType { get; set; }
        public int LicenceDays { get; set; }
        public int MaxAvailableLicences { get; set; }
    }

    /// <summary>Inhalt der entschluesselten .lizx Datei.</summary>
    public class LicenceXFile
    {
        public string LicenceNumber { get; set; }
        public LicenceTypes LicenceType { get; set; }
        public int AvailableActivations { get; set; }
        public int AvailableReadOnlyLicences { get; set; }
        public int AvailableDays { get; set; }
        public int LiteVersion { get; set; }
    }

    public static class XControllerSave
    {
        /// <summary>
        /// Shared by save and load. If several rows carry this name, both sides act on whichever
        /// row FirstOrDefault returns.
        /// </summary>
        internal const string LicenceCoreDataSettingName = "LicenceCoreData";

        /// <summary>
        /// Inserts the row on the first save and overwrites Value afterwards. SaveChanges also
        /// commits any other pending changes on aContext.
        /// </summary>
        public static void SaveAndUpdateLicenceCoreData(CurrentUserEnvironment aEnvironment, LicenceCoreData aLicenceCoreData, Entities aContext, ref Status_LicenceCoreSave aStatus)
        {
            try
            {
                var lSetting = aContext.Settings.FirstOrDefault(s => s.Name == LicenceCoreDataSettingName);
                if (lSetting == null)
                {
                    lSetting = new Setting { Name = LicenceCoreDataSettingName };
                    aContext.Settings.Add(lSetting);
                }
                lSetting.Value = JsonSerializer.Serialize(aLicenceCoreData);
                aContext.SaveChanges();
                // Set only after SaveChanges returns, so NoError means the JSON is persisted.
                aStatus = Status_LicenceCoreSave.NoError;
            }
            catch (Exception e)
            {
                // Serialization and database failures are logged and turned into Error rather than
                // thrown, so callers must check aStatus.
                aEnvironment.Log(Log.ErrorLogLevel.Error, "XControllerSave.SaveAndUpdateLicenceCoreData", e);
                aStatus = Status_LicenceCoreSave.Error;
            }
        }
    }

    public static class XControllerDataLoad
    {
        public static LicenceCoreData GetLicenceCoreDataFromSettings(CurrentUserEnvironment aEnvironment, Entities aContext)
        {
            var lSetting = aContext.Settings.FirstOrDefault(s => s.Name == XControllerSave.LicenceCoreDataSettingName);
            // A missing row gives an object with default values (null strings, zero numbers, false
            // flags). A Value that is not valid JSON for this type throws JsonException.
            return lSetting == null ? new LicenceCoreData() : JsonSerializer.Deserialize<LicenceCoreData>(lSetting.Value);
        }
    }
}
