/*
 * Checks how check-ins give or refuse seats. Each test sets the licence core data, either saved
 * through SaveCoreData or assigned to sLicenceCoreData. It then checks users in through
 * CheckInWebUser or ReadAndSendLicenceToServer and asserts the status and the LicenceUsage and
 * LicenceLog rows left behind.
 */
using System;
using System.Linq;
using Gartetix.GartetixX;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.LicenceX;
using Xunit;

namespace RalnoTor.Tests
{
    /// <summary>The rules by which LoginLicence gives or refuses a seat.</summary>
    public class SeatRuleTests : LicenceTestBase
    {
        [Fact]
        public void LastSeatIsTakenTheSameUserGetsHisUsageBackAndTheNextIsRefused()
        {
            SaveCoreData(1);
            var lFirstUser = AddUser("first");
            var lSecondUser = AddUser("second");

            Assert.Equal(LicenceUsageStatus.Success, CheckInWebUser(lFirstUser, out var lFirstEnvironment));
            Assert.Equal(LicenceUsageStatus.Success, CheckInWebUser(lFirstUser, out var lAgainEnvironment));
            Assert.Equal(LicenceUsageStatus.LicencesInUse, CheckInWebUser(lSecondUser, out _));

            // With one seat and none in use, the log records 1 licence remaining at check-in.
            Assert.Equal(1, lFirstEnvironment.LicenceUsage.LicenceLog.RemainingLicencesAtCheckIn);
            // Checking in the same user again returns the same usage instead of taking a second
            // seat.
            Assert.Equal(lFirstEnvironment.LicenceUsage.LicenceUsageID, lAgainEnvironment.LicenceUsage.LicenceUsageID);
            Assert.Equal(lFirstUser.UserID, Context.LicenceUsages.Single().UserID);
            // The refused check-in still writes a LicenceLog, marked unsuccessful.
            Assert.True(Context.LicenceLogs.Single(s => s.UserID == lSecondUser.UserID).Unsuccessful);
        }

        [Fact]
        public void ExpiredDemoPeriodRefuses()
        {
            SaveCoreData(5);
            // A log started 31 days ago is one day past the 30 LicenceDays of ReadMasterCoreData,
            // and it is the only difference that makes the next check-in refused.
            Context.LicenceLogs.Add(new LicenceLog { StartDateTime = DateTime.Now.AddDays(-31) });
            Context.SaveChanges();

            Assert.Equal(LicenceUsageStatus.DemoPeriodOver, CheckInWebUser(AddUser("late"), out _));
            Assert.Empty(Context.LicenceUsages);
        }

        [Fact]
        public void CollabUsersCountAgainstReadOnlyLicences()
        {
            LicenceStaticTools.sLicenceCoreData = ReadMasterCoreData(5);
            // There are five seats in all but only one read-only licence, which the existing
            // collab usage already holds; the refusal below comes from that limit, not from
            // MaxAvailableLicences.
            LicenceStaticTools.AvailableReadonlyLicences = 1;
            var lOtherCollabUsage = AddUsage(AddUser("collab1"), DateTime.Now, false, true);
            var lEnvironment = LogInDesktopUser("collab2");
            lEnvironment.IsCollabMode = true;
            Context.UserCentralRights.Add(new UserCentralRight { UserID = lEnvironment.CurrentUserId, Right = CentralRight.SupportMaster });
            Context.SaveChanges();
            RightsManager.LoadCurrentUserRights(lEnvironment, true, true);

            Assert.Equal(LicenceUsageStatus.LicencesInUse, LicenceStaticTools.ReadAndSendLicenceToServer(lEnvironment, Context, true));
            Context.LicenceUsages.Remove(lOtherCollabUsage);
            Context.SaveChanges();
            Assert.Equal(LicenceUsageStatus.Success, LicenceStaticTools.ReadAndSendLicenceToServer(lEnvironment, Context, true));

            Assert.True(Context.LicenceUsages.Single().IsCollabLicence);
        }

        [Fact]
        public void UpdateLicenceLogsInAnewAfterUsageVanishedUnlessAllSeatsAreTaken()
        {
            LicenceStaticTools.sLicenceCoreData = ReadMasterCoreData(1);
            var lEnvironment = LogInDesktopUser("desk");
            Assert.Equal(LicenceUsageStatus.Success, LicenceStaticTools.ReadAndSendLicenceToServer(lEnvironment, Context, true));

            Context.LicenceUsages.Remove(lEnvironment.LicenceUsage);
            Context.SaveChanges();
            // The usage row was deleted, and UpdateLicence creates a new one because the seat is
            // free again.
            Assert.True(LicenceStaticTools.UpdateLicence(lEnvironment, Context));
            Assert.Single(Context.LicenceUsages);

            // This removal is committed by the SaveChanges inside AddUsage; the other user then
            // holds the only seat, so UpdateLicence fails.
            Context.LicenceUsages.Remove(lEnvironment.LicenceUsage);
            AddUsage(AddUser("other"), DateTime.Now, false);
            Assert.False(LicenceStaticTools.UpdateLicence(lEnvironment, Context));
        }
    }
}
