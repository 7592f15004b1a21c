/*
 * Runs one login and logout cycle against the SQLite file named by the first argument. It points
 * the shared connection string and INI path at their sources, then opens a context and finds or
 * creates a User row for the Windows account name. It installs that user as the process-wide
 * environment, calls LicenceStaticTools to read and send the licence, prints the resulting status
 * values, and calls LogoutLicence before the context is disposed.
 */
using System;
using System.IO;
using System.Linq;
using Gartetix.GartetixX;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.LicenceX;
using Gartetix.GartetixX.Log;

namespace LicenceExample
{
    /// <summary>Der Start des Desktop-Programms: Login mit Lizenz, dann Logout. Argument: die SQLite Datei.</summary>
    public static class Program
    {
        public static void Main(string[] aArgs)
        {
            // Must be set before GetDefaultEntities, which reads it. With no argument, aArgs[0]
            // throws IndexOutOfRangeException.
            Gartetix.GartetixX.Coop.Coop.Instance.GartetixXDatabaseConnectionString = $"Data Source={aArgs[0]}";
            Gartetix.GartetixX.Tools.IniTools.IniFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GartetixX.ini");

            // The using block keeps one context and connection open for the lookup, the licence
            // call and the logout.
            using (var lContext = CurrentState.GetDefaultEntities(false))
            {
                var lUser = lContext.Users.FirstOrDefault(s => s.UserName == Environment.UserName);
                // The first run for an account inserts the user. SaveChanges is needed here so the
                // generated UserID exists before the environment reads it.
                if (lUser == null)
                {
                    lUser = new User { UserName = Environment.UserName };
                    lContext.Users.Add(lUser);
                    lContext.SaveChanges();
                }

                RightsManager.CurrentApplicationFamily = GartetixApplicationFamily.GartetixX;
                // The same user is passed as current and default user. A null licence usage makes
                // the environment create an empty LicenceUsage.
                RightsManager.UserEnvironment = new CurrentUserEnvironment(lUser, lUser, null);

                var lStatus = LicenceStaticTools.ReadAndSendLicenceToServer(RightsManager.UserEnvironment, lContext, true);
                Console.WriteLine($"Licence usage status: {lStatus}");
                Console.WriteLine($"Licence server call status: {LicenceStaticTools.LicenceServerCallStatus}");
                Console.WriteLine($"Log file: {ErrorLogger.LogFilePath}");

                LicenceStaticTools.LogoutLicence(RightsManager.UserEnvironment, lContext);
            }
        }
    }
}
