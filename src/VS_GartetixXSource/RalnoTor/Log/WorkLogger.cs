/*
 * Writes one audit row per call into the WorkLogs table and saves immediately.
 */
using System;
using Gartetix.GartetixX.Data;

namespace Gartetix.GartetixX.Log
{
    public enum WorkLogModule
    {
        ApplicationEnvironment,
        ApplicationEnvironmentSettings
    }

    public enum WorkLogMethod
    {
        Create,
        Delete
    }

    public class WorkLogger
    {
        public static WorkLogger Instance { get; } = new WorkLogger();

        /// <summary>
        /// aUserID overrides the environment's current user. SaveChanges also commits other pending
        /// changes on aContext, and its exceptions reach the caller.
        /// </summary>
        public void Log(CurrentUserEnvironment aEnvironment, Entities aContext, WorkLogModule aModule, WorkLogMethod aMethod, string aText, int? aUserID = null)
        {
            aContext.WorkLogs.Add(new WorkLog { Date = DateTime.Now, UserID = aUserID ?? aEnvironment.CurrentUserId, Module = aModule, Method = aMethod, Text = aText });
            aContext.SaveChanges();
        }
    }
}
