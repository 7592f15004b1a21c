/*
 * Holds per-session user state: current and default user, a licence usage record, central rights
 * and mode flags. It forwards logging to the shared ErrorLogger. RightsManager fills CentralRights
 * and keeps one instance as its UserEnvironment.
 */
using System;
using System.Collections.Generic;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;

namespace Gartetix.GartetixX
{
    public enum GartetixApplicationFamily
    {
        GartetixX,
        XCTLogin,
        ProADMBackend,
        GartetixXBackend
    }

    public enum CentralRight
    {
        SupportMaster
    }

    public class CurrentUserEnvironment
    {
        #region Konstruktor

        public CurrentUserEnvironment(User aCurrentUser, User aDefaultUser, LicenceUsage aLicenceUsage)
        {
            CurrentUser = aCurrentUser;
            DefaultUser = aDefaultUser;
            // A null argument is replaced by a new LicenceUsage, so LicenceUsage is not null right
            // after construction.
            LicenceUsage = aLicenceUsage ?? new LicenceUsage();
        }

        #endregion

        #region Properties

        public User CurrentUser { get; }
        public User DefaultUser { get; }
        /// <summary>
        /// Throws NullReferenceException when CurrentUser is null, for example when
        /// RightsManager.LoadWebUserRights finds no user for the ID.
        /// </summary>
        public int CurrentUserId => CurrentUser.UserID;
        public LicenceUsage LicenceUsage { get; set; }
        /// <summary>
        /// Starts empty, so GetCurrentCentralRight returns false for every right until
        /// RightsManager loads them.
        /// </summary>
        public List<CentralRight> CentralRights { get; set; } = new List<CentralRight>();

        public bool SupportMasterAccountInUse { get; set; }
        public bool IsCollabMode { get; set; }
        public bool IsInOfflineMode { get; set; }

        #endregion

        #region Log

        /// <summary>
        /// Both overloads write through ErrorLogger.StaticLogger, so messages from every
        /// environment land in one log file.
        /// </summary>
        public void Log(ErrorLogLevel aLevel, string aSource, string aMessage, Exception aException = null)
        {
            ErrorLogger.StaticLogger.Log(aLevel, aSource, aMessage, aException);
        }

        public void Log(ErrorLogLevel aLevel, string aSource, Exception aException)
        {
            ErrorLogger.StaticLogger.Log(aLevel, aSource, aException);
        }

        #endregion
    }
}
