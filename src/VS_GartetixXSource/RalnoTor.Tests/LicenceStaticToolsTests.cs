/*
 * Tests the public calls of LicenceStaticTools against the per-test SQLite database and static
 * state that LicenceTestBase prepares. Each test builds users and LicenceUsage rows through the
 * base helpers or sets the library's static fields directly. It then calls one method and checks
 * the returned status, the static fields and the rows in Context.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Gartetix.GartetixX;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.LicenceX;
using Gartetix.GartetixX.Log;
using Gartetix.GartetixX.Tools;
using Xunit;

namespace RalnoTor.Tests
{
    /// <summary>One test for each call that LicenceStaticTools offers the program.</summary>
    public class LicenceStaticToolsTests : LicenceTestBase
    {
        /// <summary>
        /// Writes a gartetix.lizx file whose text is valid Base64 but which the tests expect
        /// ReadLicence to fail to decrypt; callers then point IniTools.LicencePath at TempPath.
        /// </summary>
        private void PutUndecryptableLicenceFile()
        {
            File.WriteAllText(Path.Combine(TempPath, "gartetix.lizx"), "bm90IGEgbGljZW5jZQ==");
        }

        [Theory]
        [InlineData(false, "lizx file not found.")]
        [InlineData(true, "Error Deserializing and Decrypring Licence")]
        public void ReadLicence_LeavesNoLicenceWhenFileIsMissingOrCannotBeDecrypted(bool aLicenceFilePresent, string aExpectedLog)
        {
            if (aLicenceFilePresent)
            {
                PutUndecryptableLicenceFile();
            }
            IniTools.LicencePath = TempPath;
            // CreateDirectory returns the system temp folder if it already exists, so comparing
            // its subfolder count before and after shows that ReadLicence left no new folder
            // behind in either case.
            var lTempRoot = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "gartetixX"));
            var lTempFolderCount = lTempRoot.GetDirectories().Length;

            LicenceStaticTools.ReadLicence(LogInDesktopUser("reader"), out var lStatus);

            // NoError is expected even though no licence was read: the failure shows only as a
            // null sLicenceXFile and the logged message.
            Assert.Equal(Status_ReadLicence.NoError, lStatus);
            Assert.Null(LicenceStaticTools.sLicenceXFile);
            // NewLogText holds only what was logged since this test began, so older log entries
            // cannot satisfy this check.
            Assert.Contains(aExpectedLog, NewLogText());
            Assert.Equal(lTempFolderCount, lTempRoot.GetDirectories().Length);
        }

        [Fact]
        public async Task ReadAndSendLicenceToServerAsync_WithoutReadableLicence_IsDemoPeriodOverAndTakesNoSeat()
        {
            PutUndecryptableLicenceFile();
            IniTools.LicencePath = TempPath;
            var lEnvironment = LogInDesktopUser("desk");

            // An undecryptable file yields DemoPeriodOver, with no seat taken and no update info
            // recorded.
            var lStatus = await LicenceStaticTools.ReadAndSendLicenceToServerAsync(lEnvironment, Context, true);

            Assert.Equal(LicenceUsageStatus.DemoPeriodOver, lStatus);
            Assert.Empty(Context.LicenceUsages);
            Assert.Empty(LicenceStaticTools.UpdateInfos);
        }

        [Fact]
        public void CheckLicenceCoreDataLicence_ChecksInProADMAndGartetixXBackendUsers()
        {
            SaveCoreData(2);
            var lWebUser = AddUser("web");
            Assert.Equal(LicenceUsageStatus.Success, CheckInWebUser(lWebUser, out var lWebEnvironment));

            // CheckInWebUser left the family at ProADMBackend; switching it makes the second
            // check-in run as GartetixXBackend, with user ID 0 and the desktop user logged in
            // through RightsManager.
            RightsManager.CurrentApplicationFamily = GartetixApplicationFamily.GartetixXBackend;
            LogInDesktopUser("backend");
            Assert.True(LicenceStaticTools.CheckLicenceCoreDataLicence(Context, 0, out _, out _, out var lStatus));

            Assert.Equal(LicenceUsageStatus.Success, lStatus);
            Assert.Equal(lWebUser.UserID, lWebEnvironment.LicenceUsage.UserID);
            // The web seat was taken first, and the backend seat carries the logged-in desktop
            // user's name even though user ID 0 was passed.
            Assert.Equal(new[] { "web", "backend" }, Context.LicenceUsages.OrderBy(s => s.LicenceUsageID).Select(s => s.GartetixUserName).ToArray());
        }

        [Theory]
        [InlineData(-1, ApplicationMode.LiteDataBase)]
        [InlineData(0, ApplicationMode.FullDataBase)]
        public void SetCurrentStateApplicationMode_FollowsLiteVersion(int aLiteVersion, ApplicationMode aExpectedMode)
        {
            // Sets the licence file directly instead of reading one: LiteVersion -1 gives the lite
            // mode, and 0 gives the full database mode.
            LicenceStaticTools.sLicenceXFile = new LicenceXFile { LiteVersion = aLiteVersion };

            LicenceStaticTools.SetCurrentStateApplicationMode();

            Assert.Equal(aExpectedMode, CurrentState.ApplicationMode);
        }

        [Fact]
        public void ChangeLicenceToLaptopMode_MarksUsageAndLog()
        {
            var lUser = AddUser("laptop");
            var lUsage = AddUsage(lUser, DateTime.Now, false);

            Assert.True(LicenceStaticTools.ChangeLicenceToLaptopMode(Context, new CurrentUserEnvironment(lUser, lUser, lUsage)));

            Assert.True(lUsage.IsCurrentlyInLaptopMode);
            Assert.True(lUsage.LicenceLog.IsLaptopModus);
        }

        [Fact]
        public void ChangeLicenceBackFromLaptopMode_ReturnsOwnUsageAndEndsAnotherUsersUsage()
        {
            var lOwnUsage = AddUsage(LogInDesktopUser("own").CurrentUser, DateTime.Now, true);
            var lOtherUser = AddUser("other");
            var lOtherUsage = AddUsage(lOtherUser, DateTime.Now, true);

            // The own usage comes back from laptop mode and stays. Passing true for the other user
            // ends that usage instead: its row is removed and its log is marked as taken offline
            // by an admin, with an end time.
            Assert.True(LicenceStaticTools.ChangeLicenceBackFromLaptopMode(Context, lOwnUsage.UserID));
            Assert.True(LicenceStaticTools.ChangeLicenceBackFromLaptopMode(Context, lOtherUser.UserID, true));

            Assert.False(lOwnUsage.IsCurrentlyInLaptopMode);
            Assert.True(lOwnUsage.LicenceLog.WasLaptopModus);
            Assert.Equal(new[] { lOwnUsage.LicenceUsageID }, Context.LicenceUsages.Select(s => s.LicenceUsageID).ToArray());
            Assert.True(lOtherUsage.LicenceLog.TakenOfflineByAdmin);
            Assert.NotNull(lOtherUsage.LicenceLog.EndDateTime);
        }

        [Fact]
        public void UpdateLicence_RefreshesInitializedUsageOnly()
        {
            var lUser = AddUser("alive");
            var lUsage = AddUsage(lUser, DateTime.Now.AddMinutes(-10), false);
            var lEnvironment = new CurrentUserEnvironment(lUser, lUser, lUsage);
            // This value is set only in memory; because it is still present after the Reload
            // below, UpdateLicence must have saved it together with the new connection time.
            lUsage.SystemFingerprint = "fingerprint";

            Assert.True(LicenceStaticTools.UpdateLicence(lEnvironment, Context));
            Assert.False(LicenceStaticTools.UpdateLicence(new CurrentUserEnvironment(lUser, lUser, null), Context));

            // Reload reads the row back from the database, so the checks below see what was saved
            // rather than the tracked values.
            Context.Entry(lUsage).Reload();
            Assert.True(lUsage.ClientLastConnectionDate > DateTime.Now.AddMinutes(-1));
            Assert.Equal("fingerprint", lUsage.SystemFingerprint);
        }

        [Fact]
        public void LogoutLicence_RemovesOwnAndStaleUsagesButKeepsStaleLaptopUsage()
        {
            var lUser = AddUser("leaving");
            var lEnvironment = new CurrentUserEnvironment(lUser, lUser, AddUsage(lUser, DateTime.Now, false));
            // Both other usages last connected 20 minutes ago; logging out also clears such stale
            // usages, except the one in laptop mode.
            var lStaleUsage = AddUsage(AddUser("absent"), DateTime.Now.AddMinutes(-20), false);
            var lStaleLaptopUsage = AddUsage(AddUser("travelling"), DateTime.Now.AddMinutes(-20), true);

            Assert.True(LicenceStaticTools.LogoutLicence(lEnvironment, Context));

            Assert.Equal(new[] { lStaleLaptopUsage.LicenceUsageID }, Context.LicenceUsages.Select(s => s.LicenceUsageID).ToArray());
            Assert.True(lEnvironment.LicenceUsage.LicenceLog.CleanShutdown);
            Assert.NotNull(lEnvironment.LicenceUsage.LicenceLog.EndDateTime);
            Assert.True(lStaleUsage.LicenceLog.TakenOfflineByAbsence);
            // The text joins the user name and the ComputerName that AddUsage builds as "PC-" plus
            // the user name.
            Assert.Contains(Context.WorkLogs, s => s.Method == WorkLogMethod.Delete && s.Text.Contains("absent|PC-absent"));
        }
    }
}
