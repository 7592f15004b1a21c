/*
 * Keeps the process-wide user environment and application family, and fills an environment's
 * CentralRights from the UserCentralRights table. LoadWebUserRights builds a fresh environment for
 * a user ID on the caller's context. LoadCurrentUserRights opens its own context for an existing
 * environment. GetCurrentCentralRight checks only the loaded list, so rights must be loaded first.
 */
using System.Linq;
using Gartetix.GartetixX.Data;

namespace Gartetix.GartetixX
{
    public static class RightsManager
    {
        #region Properties

        public static CurrentUserEnvironment UserEnvironment { get; set; }
        public static GartetixApplicationFamily CurrentApplicationFamily { get; set; }

        #endregion

        #region Rechte Laden

        public static CurrentUserEnvironment LoadWebUserRights(User aDefaultUser, int aUserID, Entities aContext, bool aLoadCentralRights, bool loadUserPersonalSettings)
        {
            // Find returns null for an unknown ID; loading rights then throws when CurrentUserId
            // is read.
            var lEnvironment = new CurrentUserEnvironment(aContext.Users.Find(aUserID), aDefaultUser, null);
            if (aLoadCentralRights)
            {
                LoadCentralRights(lEnvironment, aContext);
            }
            return lEnvironment;
        }

        public static void LoadCurrentUserRights(CurrentUserEnvironment aEnvironment, bool aLoadCentralRights, bool loadUserPersonalSettings)
        {
            if (aLoadCentralRights)
            {
                // A short-lived context, disposed once the rights have been copied into the list.
                using (var lContext = CurrentState.GetDefaultEntities(false))
                {
                    LoadCentralRights(aEnvironment, lContext);
                }
            }
        }

        private static void LoadCentralRights(CurrentUserEnvironment aEnvironment, Entities aContext)
        {
            // ToList runs the query immediately, so the list stays valid after the context is
            // disposed. Duplicate rows give duplicate entries.
            aEnvironment.CentralRights = aContext.UserCentralRights.Where(s => s.UserID == aEnvironment.CurrentUserId).Select(s => s.Right).ToList();
        }

        public static bool GetCurrentCentralRight(CurrentUserEnvironment aEnvironment, CentralRight aRight)
        {
            return aEnvironment.CentralRights.Contains(aRight);
        }

        #endregion
    }
}
