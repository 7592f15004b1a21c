/*
 * Declares the status enums used in the licence workflow and one check of whether a demo period
 * has passed. The period is counted in days from the earliest licence log start.
 */
using System;
using System.Linq;
using Gartetix.GartetixX.Data;

namespace Gartetix.GartetixX.LicenceX
{
    public enum LicenceUsageStatus
    {
        Unknown,
        Success,
        Error,
        LicencesInUse,
        DemoPeriodOver,
        ContinueServerSideLogIn
    }

    public enum Status_ReadLicence
    {
        NoError,
        UpdateAvailable,
        LicenceFileNotFound,
        MoreThanOneLicenceFile,
        ValueReadError,
        NoLicenceFileGenerated,
        UnspecifiedError,
        UpdateFailure,
        PoolIDFilePathReadoutError,
        BinPathReadError,
        TempPathReadError,
        FileCouldNotBeUnpacked,
        FilCouldNotBeCopied
    }

    public enum Status_LicenceCoreSave
    {
        NoError,
        Error
    }

    public static class LicenceRightManager
    {
        /// <summary>Der Zeitraum beginnt mit dem ersten Licence-Log (ohne Log: jetzt).</summary>
        public static bool IsDemoPeriodOver(int aLicenceDays, Entities aContext)
        {
            // The cast to DateTime? lets Min return null on an empty table instead of throwing, so
            // with no logs the period starts now.
            var lStart = aContext.LicenceLogs.Min(s => (DateTime?)s.StartDateTime) ?? DateTime.Now;
            // With 30 days and a first log on the 1st at 09:00, the period is over from the 31st
            // at 09:00. With no logs, only zero or negative day counts are already over.
            return DateTime.Now >= lStart.AddDays(aLicenceDays);
        }
    }
}
