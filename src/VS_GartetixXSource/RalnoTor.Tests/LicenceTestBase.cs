/*
 * Gives each test its own SQLite database file in a random temp folder and resets private statics
 * of LicenceStaticTools by reflection at construction. Dispose restores the other shared statics.
 * The log length recorded at the start lets NewLogText return only entries written during the
 * test. The assembly attribute turns off parallel runs, since all tests share these static fields.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Gartetix.GartetixX;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.LicenceX;
using Gartetix.GartetixX.Log;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalnoTor.Tests
{
    /// <summary>Each test gets its own SQLite file, and the library's static state as a new program start has it.</summary>
    public abstract class LicenceTestBase : IDisposable
    {
        /// <summary>
        /// A random folder name keeps each test's database and licence file apart from other tests
        /// and from earlier runs.
        /// </summary>
        protected readonly string TempPath = Path.Combine(Path.GetTempPath(), "RalnoTorTests", Path.GetRandomFileName());
        protected readonly Entities Context;
        private readonly long _logLengthAtStart;

        protected LicenceTestBase()
        {
            Directory.CreateDirectory(TempPath);
            // This is set before the context is created on the next line, so that context works on
            // this test's database file.
            Gartetix.GartetixX.Coop.Coop.Instance.GartetixXDatabaseConnectionString = $"Data Source={Path.Combine(TempPath, "gartetix.db")}";
            Context = CurrentState.GetDefaultEntities(false);
            // These fields are private, so they are reset by reflection; a mistyped name makes
            // GetField return null and SetValue throw, which fails every test.
            SetPrivateStatic("_licenceAlreadyRead", false);
            SetPrivateStatic("_licenceLog", new LicenceLog());
            // A missing log file counts as length 0, so NewLogText then reads the whole file.
            _logLengthAtStart = File.Exists(ErrorLogger.LogFilePath) ? new FileInfo(ErrorLogger.LogFilePath).Length : 0;
        }

        public void Dispose()
        {
            // The context is disposed before the folder holding its database file is deleted at
            // the end.
            Context.Dispose();
            RightsManager.UserEnvironment = null;
            RightsManager.CurrentApplicationFamily = GartetixApplicationFamily.GartetixX;
            LicenceStaticTools.sLicenceXFile = new LicenceXFile();
            LicenceStaticTools.sLicenceCoreData = new LicenceCoreData();
            LicenceStaticTools.AvailableReadonlyLicences = 0;
            CurrentState.ApplicationMode = ApplicationMode.LiteDataBase;
            Gartetix.GartetixX.Tools.IniTools.LicencePath = null;
            Directory.Delete(TempPath, true);
        }

        private static void SetPrivateStatic(string aFieldName, object aValue)
        {
            typeof(LicenceStaticTools).GetField(aFieldName, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, aValue);
        }

        protected string NewLogText()
        {
            var lBytes = File.ReadAllBytes(ErrorLogger.LogFilePath);
            // Decodes only the bytes after the recorded length: with 1200 bytes at the start and
            // 1500 now, it returns the 300 bytes from offset 1200.
            return Encoding.UTF8.GetString(lBytes, (int)_logLengthAtStart, lBytes.Length - (int)_logLengthAtStart);
        }

        protected User AddUser(string aUserName)
        {
            var lUser = new User { UserName = aUserName };
            Context.Users.Add(lUser);
            Context.SaveChanges();
            return lUser;
        }

        protected CurrentUserEnvironment LogInDesktopUser(string aUserName)
        {
            var lUser = AddUser(aUserName);
            // The environment has no usage yet, and it stays set in RightsManager until Dispose or
            // another login replaces it.
            RightsManager.UserEnvironment = new CurrentUserEnvironment(lUser, lUser, null);
            return RightsManager.UserEnvironment;
        }

        protected LicenceUsage AddUsage(User aUser, DateTime aLastConnection, bool aLaptopMode, bool aCollab = false)
        {
            // The computer name is "PC-" plus the user name. The log starts at the last connection
            // time and mirrors the laptop flag, so tests control staleness through
            // aLastConnection.
            var lUsage = new LicenceUsage
            {
                UserID = aUser.UserID, GartetixUserName = aUser.UserName, ComputerName = "PC-" + aUser.UserName, LicenceType = LicenceTypes.ReadMaster,
                ClientLastConnectionDate = aLastConnection, IsCurrentlyInLaptopMode = aLaptopMode, IsCollabLicence = aCollab,
                LicenceLog = new LicenceLog { UserID = aUser.UserID, StartDateTime = aLastConnection, IsLaptopModus = aLaptopMode }
            };
            Context.LicenceUsages.Add(lUsage);
            Context.SaveChanges();
            return lUsage;
        }

        /// <summary>Core data as a desktop client saves it after reading its licence: the tests begin behind the licence check.</summary>
        protected static LicenceCoreData ReadMasterCoreData(int aMaxAvailableLicences)
        {
            return new LicenceCoreData { LicenceNumber = "TEST", LicenceType = LicenceTypes.ReadMaster, LicenceDays = 30, MaxAvailableLicences = aMaxAvailableLicences };
        }

        protected void SaveCoreData(int aMaxAvailableLicences)
        {
            // The status starts at Error, so the assertion only passes if the save call sets
            // NoError through the ref.
            var lStatus = Status_LicenceCoreSave.Error;
            XControllerSave.SaveAndUpdateLicenceCoreData(null, ReadMasterCoreData(aMaxAvailableLicences), Context, ref lStatus);
            Assert.Equal(Status_LicenceCoreSave.NoError, lStatus);
        }

        protected LicenceUsageStatus CheckInWebUser(User aUser, out CurrentUserEnvironment aEnvironment)
        {
            RightsManager.CurrentApplicationFamily = GartetixApplicationFamily.ProADMBackend;
            var lReady = LicenceStaticTools.CheckLicenceCoreDataLicence(Context, aUser.UserID, out _, out aEnvironment, out var lStatus);
            Assert.Equal(lStatus == LicenceUsageStatus.Success, lReady);
            return lStatus;
        }
    }
}
