/*
 * Keeps process-wide licence state in static fields and manages licence seats stored in the
 * LicenceUsages and LicenceLogs tables. ReadLicence finds or generates an encrypted .lizx file and
 * decrypts and deserializes it into sLicenceXFile. It then fills sLicenceCoreData with machine
 * details, some of them on a background task, and saves that core data. ReadAndSendLicenceToServer
 * runs that read, reserves a seat through CreateLicenceUsage and LoginLicence, and then transfers
 * licence data to a server; CheckLicenceCoreDataLicence does the same reservation for the backend
 * application families. Once a seat is held, UpdateLicence refreshes it, LicenceCleanup drops
 * seats idle for more than 15 minutes, and the laptop-mode and logout methods switch or release
 * it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Gartetix.GartetixX.Crypto;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;
using Gartetix.GartetixX.Localization;
using Gartetix.GartetixX.ConnectionClient;
using Microsoft.EntityFrameworkCore;
using Gartetix.GartetixX.Message;
using Gartetix.GartetixX.Coop;

namespace Gartetix.GartetixX.LicenceX
{
    /// <summary>
    /// Static, so all state lives in the fields below and is shared by every caller and thread in
    /// the process; ReadLicence and GetSystemInfoTask write to the same objects from different
    /// threads.
    /// </summary>
    public static class LicenceStaticTools
    {
        #region Constanten/Felder

        /// <summary>
        /// Set to true by the callers of ReadLicence when a read ends with a non-fatal status, and
        /// by CreateLicenceCoreDate in the ProADMBackend family. While it is true, ReadLicence
        /// skips all file and system work and LoginLicence skips its own re-read.
        /// </summary>
        private static bool _licenceAlreadyRead = false;

        /// <summary>
        /// Shared core data for this process. ReadLicence fills it, GetSystemInfoTask overwrites
        /// some fields later from a thread-pool thread, and ReadLicence finally replaces it with
        /// the result of CreateLicenceCoreDate, which for client families is this same instance.
        /// </summary>
        public static LicenceCoreData sLicenceCoreData = new LicenceCoreData();
        /// <summary>
        /// Log entry that CreateLicenceUsage attaches to client usages. GetSystemInfoTask sets its
        /// PCName. It is replaced by the log of a found laptop-mode usage in LoginLicence, or, for
        /// backend families, by the usage's log at the end of CreateLicenceUsage.
        /// </summary>
        private static LicenceLog _licenceLog = new LicenceLog();

        /// <summary>
        /// Decrypted licence file contents. ReadLicence sets this to null before decrypting, so it
        /// is null when the file is missing or cannot be decrypted or deserialized;
        /// GetApplicationMode, CreateLicenceCoreDate and the private ReadLicence overload read it
        /// without a null check.
        /// </summary>
        public static LicenceXFile sLicenceXFile = new LicenceXFile();

        /// <summary>
        /// Result of the last TransferLicenceToServer call in ReadAndSendLicenceToServer; null
        /// until that call has returned.
        /// </summary>
        public static List<UpdateInfo> UpdateInfos = null;
        /// <summary>
        /// Progress of ReadAndSendLicenceToServer: Loading, then Sending before the transfer, then
        /// Success afterwards. It is a field rather than a property because it is passed by ref to
        /// the client call.
        /// </summary>
        public static ServerCallStatus LicenceServerCallStatus = ServerCallStatus.Evaluating;

        /// <summary>
        /// Name of a file whose read-only attribute the finally block of ReadLicence clears,
        /// because a recursive Directory.Delete fails on read-only files.
        /// </summary>
        private const string _licenceTempFileName = "LIZ.TMP";

        #endregion

        #region Properties

        /// <summary>
        /// Number of collab seats taken from the licence file; LoginLicence subtracts the count of
        /// collab usages from it to decide whether a collab login fits. It stays 0 until a licence
        /// file has been decrypted.
        /// </summary>
        public static int AvailableReadonlyLicences {get; set;}

        /// <summary>
        /// True only once the global user environment holds a usage whose database ID is above
        /// zero, meaning a saved seat row; UpdateLicence applies the same check before its
        /// heartbeat.
        /// </summary>
        public static bool LicenceUsageCorrectlyInitialized
        {
            get { return RightsManager.UserEnvironment.LicenceUsage.LicenceUsageID > 0; }
        }
        #endregion

        #region Licenz Info Lesen

        /// <summary>
        /// Loads the licence file and machine data into the static fields and reports the outcome
        /// through aStatus. This method only ever assigns NoError, ValueReadError or
        /// UnspecifiedError; the caller decides from that status whether to set
        /// _licenceAlreadyRead. Every failure is logged and caught here, so the method does not
        /// throw, and the finally block removes the temporary folder whatever happened.
        /// </summary>
        public static void ReadLicence(CurrentUserEnvironment aEnvironment, out Status_ReadLicence aStatus)
        {
            aStatus = Status_ReadLicence.NoError;

            // Declared outside the try so the finally block can see it. It stays empty when the
            // licence was already read, and Directory.Exists returns false for an empty path, so
            // nothing is deleted then.
            string lTempPath = string.Empty;

            try
            {
                // After an earlier successful read nothing below runs, and aStatus stays NoError.
                if(!_licenceAlreadyRead)
                {
                    // Default folder searched for the licence file; it is replaced by the
                    // configured LicencePath only if that folder exists.
                    var lLicencePath = AppDomain.CurrentDomain.BaseDirectory;


                    #region Make sure Licence Path OverWrite is valid

                    if(!String.IsNullOrWhiteSpace(Tools.IniTools.LicencePath))
                    {
                        if(Directory.Exists(Tools.IniTools.LicencePath))
                        {
                            lLicencePath = Tools.IniTools.LicencePath;
                        }
                        else
                        {
                            // An invalid override is only logged and is not fatal; the base
                            // directory stays in use.
                            aEnvironment.Log(ErrorLogLevel.Error, "LicenceX.LicenceStaticTools.ReadLicence",
                                $"Argument -l Path does not exists: {Tools.IniTools.LicencePath} - Revert to AppDomain.CurrentDomain.BaseDirectory: {lLicencePath}");
                        }
                    }

                    #endregion

                    #region Get TempPath

                    // Path.GetRandomFileName gives a new folder name on each run, so a folder left
                    // over from an earlier run is never reused.
                    lTempPath = Path.Combine(Path.GetTempPath(), "gartetixX", Path.GetRandomFileName());

                    Directory.CreateDirectory(lTempPath);

                    #endregion

                    #region Create Lizx File if it doesn't exist

                    // Assumed present unless the search below finds no file with the .lizx
                    // extension in the licence folder.
                    var lLicenceFileIsPresent = true;
                    var lDirInfo = new DirectoryInfo(lLicencePath);

                    // Only the count matters here: any file with the .lizx extension counts as
                    // present, while the decrypt step below opens one fixed file name in the same
                    // folder.
                    if (lDirInfo.GetFiles("*.lizx").Length == 0)
                    {
                        lLicenceFileIsPresent = false;

                        // With no licence file present, an external tool in the LPTool subfolder
                        // of the application base directory is run to generate one.
                        var lFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LPTool", "GartetixXLLTool.exe");
                        // All trailing backslashes are removed from both paths before they are
                        // quoted, because TrimEnd drops every repeat of the last character. Under
                        // the usual Windows argument parsing, a path ending in a backslash
                        // followed by a closing quote would escape that quote and merge with the
                        // next argument.
                        var lEndTrimmedPath = lLicencePath;
                        if (lEndTrimmedPath.EndsWith('\\'))
                        {
                            lEndTrimmedPath = lEndTrimmedPath.TrimEnd(lEndTrimmedPath[lEndTrimmedPath.Length - 1]);
                        }
                        var lEndTrimmedAppDomainBaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                        if (lEndTrimmedAppDomainBaseDirectory.EndsWith('\\'))
                        {
                            lEndTrimmedAppDomainBaseDirectory = lEndTrimmedAppDomainBaseDirectory.TrimEnd(lEndTrimmedAppDomainBaseDirectory[lEndTrimmedAppDomainBaseDirectory.Length - 1]);
                        }
                        // The tool receives three arguments: the quoted licence folder, the quoted
                        // application folder, and the current user's ID unquoted.
                        var lArguments = $"\"{lEndTrimmedPath}\" \"{lEndTrimmedAppDomainBaseDirectory}\" {RightsManager.UserEnvironment.CurrentUser.UserID}";
                        var lStartInfo = new ProcessStartInfo()
                        {
                            FileName = lFileName,
                            Arguments = lArguments,
                            UseShellExecute = false
                        };

                        // The call blocks until the tool exits. Its exit code is not checked, so
                        // success is judged only by searching for the file again.
                        using (Process process = new Process())
                        {
                            process.StartInfo = lStartInfo;
                            process.Start();
                            process.WaitForExit();
                        }

                        // A failed generation is only logged. aStatus is left unchanged, and the
                        // decrypt and core-data steps below are skipped.
                        if (lDirInfo.GetFiles("*.lizx").Length != 0)
                        {
                            lLicenceFileIsPresent = true;
                        }
                        else
                        {
                            aEnvironment.Log(ErrorLogLevel.Error, "LicenceStaticTools.ReadLicence", "lizx file not found.");
                        }
                    }
                    #endregion

                    // Cleared before decrypting so that a missing or unreadable file leaves null
                    // rather than the default instance; the check below relies on this.
                    sLicenceXFile = null;
                    #region Decrypt and Deserialize Licenz

                    if (lLicenceFileIsPresent)
                    {
                        try
                        {
                            // Reads the whole file as text, decrypts it with the pass phrase from
                            // CryptoTools and deserializes the JSON result. Any failure in these
                            // steps is logged and leaves sLicenceXFile null without changing
                            // aStatus.
                            sLicenceXFile = JsonSerializer.Deserialize<LicenceXFile>(StringCipher.Decrypt(File.ReadAllText(Path.Combine(lLicencePath, "gartetix.lizx")), CryptoTools.GetLicencePassPhrase()));
                        }
                        catch (Exception e)
                        {
                            aEnvironment.Log(ErrorLogLevel.Error, "LicenceXFile.DeserializeLicenceX", $"Error Deserializing and Decrypring Licence from path: {lLicencePath}.", e);
                        }
                    }
                    #endregion

                    // All remaining work, including the database save, needs both a present file
                    // and a decrypted licence.
                    if (lLicenceFileIsPresent && sLicenceXFile != null)
                    {
                        try
                        {
                            #region Licence Server Side

                            // Stored in the static property that LoginLicence uses for its collab
                            // seat count.
                            AvailableReadonlyLicences = sLicenceXFile.AvailableReadOnlyLicences;

                            #endregion

                            #region Licence CoreData

                            // Placeholder texts that stay visible until GetSystemInfoTask, started
                            // next and not awaited, overwrites these five fields. Readers in
                            // between, such as the save further below, may see either the
                            // placeholder or the real value.
                            sLicenceCoreData.SystemFingerprint = "evaluating...";
                            sLicenceCoreData.ProcessorName = "evaluating...";
                            sLicenceCoreData.OSVersion = "evaluating...";
                            sLicenceCoreData.WorkgroupOrDomainName = "evaluating...";
                            sLicenceCoreData.InternetExplorerVersion = "evaluating...";

                            // Not awaited: this method continues at once, and the task catches its
                            // own exceptions field by field.
                            Task.Run(() => GetSystemInfoTask(aEnvironment));

                            // Each value below is read in its own try block. A failure stores a
                            // marker text and sets ValueReadError, but does not stop the other
                            // reads.
                            try
                            {
                                sLicenceCoreData.ComputerName = System.Environment.MachineName;
                            }
                            catch (Exception e)
                            {
                                sLicenceCoreData.ComputerName = "Failed due to Exception";
                                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "LicenceStaticTools.ReadLicence", (ErrorLogger.ErrorCode(ErrorCodes.LicenceReadError) + "Error while reading ComputerName."), e);

                                aStatus = Status_ReadLicence.ValueReadError;
                            }

                            try
                            {
                                sLicenceCoreData.Gartetix7PoolLocation = Tools.IniTools.INIRead("Pfad", "Adressenverwaltung", "", Tools.IniTools.IniFilePath);
                            }
                            catch (Exception e)
                            {
                                sLicenceCoreData.Gartetix7PoolLocation = "Failed due to Exception";
                                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "LicenceStaticTools.ReadLicence", (ErrorLogger.ErrorCode(ErrorCodes.LicenceReadError) + "Error while reading Gartetix7PoolLocation."), e);

                                aStatus = Status_ReadLicence.ValueReadError;
                            }

                            try
                            {
                                // The connection string is stored with its password masked by
                                // StringTools.
                                sLicenceCoreData.ConnectionString = Tools.StringTools.MaskConnectionStringPassword(Coop.Coop.Instance.GartetixXDatabaseConnectionString);
                            }
                            catch(Exception e)
                            {
                                sLicenceCoreData.ConnectionString = "Failed due to Exception";
                                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "LicenceStaticTools.ReadLicence", (ErrorLogger.ErrorCode(ErrorCodes.LicenceReadError) + "Error while reading ConnectionString."), e);

                                aStatus = Status_ReadLicence.ValueReadError;
                            }

                            try
                            {
                                sLicenceCoreData.LocalIPAddress = Tools.SystemTools.GetLocalIPAddress();
                            }
                            catch (Exception e)
                            {
                                sLicenceCoreData.LocalIPAddress = "Failed due to Exception";
                                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "LicenceStaticTools.ReadLicence", (ErrorLogger.ErrorCode(ErrorCodes.LicenceReadError) + "Error while reading LocalIPAddress."), e);

                                aStatus = Status_ReadLicence.ValueReadError;
                            }

                            try
                            {
                                sLicenceCoreData.ClientConnectionDate = DateTime.Now;
                            }
                            catch (Exception e)
                            {
                                sLicenceCoreData.ClientConnectionDate = DateTime.MinValue;
                                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "LicenceStaticTools.ReadLicence", (ErrorLogger.ErrorCode(ErrorCodes.LicenceReadError) + "Error while reading ClientConnectionDate."), e);

                                aStatus = Status_ReadLicence.ValueReadError;
                            }

                            try
                            {
                                sLicenceCoreData.GartetixXVersion = Tools.SystemTools.GetRunningVersion().ToString();
                            }
                            catch (Exception e)
                            {
                                sLicenceCoreData.GartetixXVersion = "Failed due to Exception";
                                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "LicenceStaticTools.ReadLicence", (ErrorLogger.ErrorCode(ErrorCodes.LicenceReadError) + "Error while reading GartetixXVersion."), e);

                                aStatus = Status_ReadLicence.ValueReadError;
                            }

                            try
                            {
                                // Laptop mode is on only when the INI value equals the text 1; any
                                // other value means off. If reading throws,
                                // IsCurrentlyInLaptopMode keeps its previous value instead of
                                // getting a marker text like the other fields.
                                var lIsLPMode = Tools.IniTools.INIRead("Laptop", "AktuellerBetrieb", "", Tools.IniTools.IniFilePath);
                                sLicenceCoreData.IsCurrentlyInLaptopMode = lIsLPMode.Equals("1");
                            }
                            catch (Exception e)
                            {
                                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "LicenceStaticTools.ReadLicence", (ErrorLogger.ErrorCode(ErrorCodes.LicenceReadError) + "Error while reading IsCurrentlyInLaptopMode."), e);

                                aStatus = Status_ReadLicence.ValueReadError;
                            }

                            #endregion

                        }
                        catch (Exception e)
                        {
                            // Catches anything that escapes the per-field blocks; the mode and
                            // database steps below still run afterwards.
                            ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "LicenceStaticTools.ReadLicence", (ErrorLogger.ErrorCode(ErrorCodes.LicenceReadError) + "Error while reading systeminfo."), e);

                            aStatus = Status_ReadLicence.ValueReadError;
                        }

                        // Sets CurrentState.ApplicationMode from the decrypted file's LiteVersion;
                        // sLicenceXFile is non-null at this point.
                        SetCurrentStateApplicationMode();

                        // A short-lived context used only to load and save core data; it is
                        // disposed at the end of the block.
                        using (Entities context = CurrentState.GetDefaultEntities(false))
                        {
                            // For client families, CreateLicenceCoreDate copies the licence
                            // number, seat count, type and days from the file into the same shared
                            // instance and returns it. For backend families it returns a new
                            // object loaded from settings, which replaces the shared one.
                            sLicenceCoreData = CreateLicenceCoreDate(context, RightsManager.UserEnvironment.CurrentUser.UserID, out var lLicenceEnvironment);
                            Status_LicenceCoreSave lSettingsSaveStatus = default;
                            // The save status is not inspected; the summary log lines that follow
                            // are written in any case.
                            XControllerSave.SaveAndUpdateLicenceCoreData(RightsManager.UserEnvironment, sLicenceCoreData, context, ref lSettingsSaveStatus);
                            ErrorLogger.StaticLogger.Log(ErrorLogLevel.Info, "Licence", "-------------------------------------");
                            ErrorLogger.StaticLogger.Log(ErrorLogLevel.Info, "Licence", $"LicenceNumber   : {sLicenceCoreData.LicenceNumber}");
                            ErrorLogger.StaticLogger.Log(ErrorLogLevel.Info, "Licence", $"LicenceCustomer : {sLicenceCoreData.LicenceCustomerName}");
                            ErrorLogger.StaticLogger.Log(ErrorLogLevel.Info, "Licence", $"LicenceType     : {sLicenceCoreData.LicenceType}");
                            ErrorLogger.StaticLogger.Log(ErrorLogLevel.Info, "Licence", $"LicenceDays     : {sLicenceCoreData.LicenceDays}");
                            ErrorLogger.StaticLogger.Log(ErrorLogLevel.Info, "Licence", $"MaxLicences     : {sLicenceCoreData.MaxAvailableLicences}");
                            ErrorLogger.StaticLogger.Log(ErrorLogLevel.Info, "Licence", "-------------------------------------");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Anything not caught inside ends the read with UnspecifiedError, for example a
                // failure creating the temp folder or starting the tool.
                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "LicenceStaticTools.ReadLicence", "Unspecified Error during Licence Read.", e);
                aStatus = Status_ReadLicence.UnspecifiedError;
            }
            finally
            {
                try
                {
                    #region Delete temp folder

                    // Runs on every exit path. The attribute is reset first because
                    // Directory.Delete with recursion fails on read-only files. Deletion errors
                    // are only logged, so they neither replace aStatus nor escape the method.
                    if (Directory.Exists(lTempPath))
                    {
                        if (File.Exists(Path.Combine(lTempPath, _licenceTempFileName)))
                        {
                            File.SetAttributes(Path.Combine(lTempPath, _licenceTempFileName), System.IO.FileAttributes.Normal);
                        }

                        Directory.Delete(lTempPath, true);
                    }
                    #endregion
                }
                catch (Exception e)
                {
                    ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "LicenceStaticTools.ReadLicence", $"Couldn't delete Temp-Liz-File from {lTempPath}.", e);
                }
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread started by ReadLicence and fills the slower machine fields
        /// of the shared sLicenceCoreData. Each field is read in its own try block and gets a
        /// marker text on failure, so each value appears as its step finishes. At the end it copies
        /// the fingerprint into the environment's usage and the computer name into the shared log.
        /// </summary>
        private static void GetSystemInfoTask(CurrentUserEnvironment aEnvironment)
        {
            try
            {
                sLicenceCoreData.SystemFingerprint = Tools.FingerPrint.Value();

            }
            catch (Exception e)
            {
                sLicenceCoreData.SystemFingerprint = "Failed due to Exception";
                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "LicenceStaticTools.ReadLicence", (ErrorLogger.ErrorCode(ErrorCodes.LicenceReadError) + "Error while reading SystemFingerprint."), e);


            }

            try
            {
                sLicenceCoreData.ProcessorName = Tools.SystemTools.GetProcessorName();
            }
            catch (Exception e)
            {
                sLicenceCoreData.ProcessorName = "Failed due to Exception";
                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "LicenceStaticTools.ReadLicence", (ErrorLogger.ErrorCode(ErrorCodes.LicenceReadError) + "Error while reading ProcessorName."), e);

            }

            try
            {
                // Windows sets PROCESSOR_ARCHITEW6432 for a 32-bit process running on 64-bit
                // Windows. The flag is true whenever the variable is non-empty; a failure here is
                // only logged and leaves the flag unchanged.
                sLicenceCoreData.OSIs64Bit = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"));
            }
            catch (Exception e)
            {
                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "LicenceStaticTools.ReadLicence", (ErrorLogger.ErrorCode(ErrorCodes.LicenceReadError) + "Error while reading OSVersion."), e);
            }

            try
            {
                sLicenceCoreData.OSVersion = System.Environment.OSVersion.ToString();
            }
            catch (Exception e)
            {
                sLicenceCoreData.OSVersion = "Failed due to Exception";
                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "LicenceStaticTools.ReadLicence", (ErrorLogger.ErrorCode(ErrorCodes.LicenceReadError) + "Error while reading OSVersion."), e);
            }

            try
            {
                sLicenceCoreData.WorkgroupOrDomainName = Tools.SystemTools.GetWorkGroup();
            }
            catch (Exception e)
            {
                sLicenceCoreData.WorkgroupOrDomainName = "Failed due to Exception";
                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "LicenceStaticTools.ReadLicence", (ErrorLogger.ErrorCode(ErrorCodes.LicenceReadError) + "Error while reading WorkgroupOrDomainName."), e);
            }

            try
            {
                sLicenceCoreData.InternetExplorerVersion = Tools.SystemTools.GetIEVersion();
            }
            catch (Exception e)
            {
                sLicenceCoreData.InternetExplorerVersion = "Failed due to Exception";
                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "LicenceStaticTools.ReadLicence", (ErrorLogger.ErrorCode(ErrorCodes.LicenceReadError) + "Error while reading InternetExplorerVersion."), e);
            }

            // The fingerprint reaches the usage only if one is already attached. UpdateLicence
            // later writes this usage's fingerprint to the database.
            if (aEnvironment.LicenceUsage != null)
                aEnvironment.LicenceUsage.SystemFingerprint = sLicenceCoreData.SystemFingerprint;

            // Copies the computer name that ReadLicence stores on the shared core data into the
            // shared log entry.
            if (_licenceLog != null)
            {
                _licenceLog.PCName = sLicenceCoreData.ComputerName;
            }
        }
        /// <summary>
        /// Async wrapper that runs the blocking ReadAndSendLicenceToServer on a thread-pool thread
        /// and returns its status. The context passed in is then used from that thread.
        /// </summary>
        public static async Task<LicenceUsageStatus> ReadAndSendLicenceToServerAsync(CurrentUserEnvironment aEnvironment, Entities aContext, bool aLoginLicence)
        {
            return await RunningReadAndSendLicenceToServerAsync(aEnvironment, aContext, aLoginLicence);
        }

        /// <summary>
        /// Task.Run keeps the file, process, database and server work off the caller's thread.
        /// </summary>
        private static Task<LicenceUsageStatus> RunningReadAndSendLicenceToServerAsync(CurrentUserEnvironment aEnvironment, Entities aContext, bool aLoginLicence)
        {
            return Task.Run<LicenceUsageStatus>(() =>
            {
                return ReadAndSendLicenceToServer(aEnvironment, aContext, aLoginLicence);
            });
        }

        /// <summary>
        /// Reads the licence, turns the read status into a usage status, reserves a seat after a
        /// non-fatal read, and then sends licence data to the server. For example, a ValueReadError
        /// read still marks the licence as read and goes on to CreateLicenceUsage, while an
        /// UnspecifiedError read returns Error and reserves no seat. The server transfer runs in
        /// both cases.
        /// </summary>
        public static LicenceUsageStatus ReadAndSendLicenceToServer(CurrentUserEnvironment aEnvironment, Entities aContext, bool aLoginLicence)
        {
            LicenceServerCallStatus = ServerCallStatus.Loading;

            var lLicenceUsageStatus = LicenceUsageStatus.Unknown;
            // If the licence was read before, this returns NoError at once without doing any work.
            ReadLicence(aEnvironment, out var lStatus);

            // NoError, UpdateAvailable, ValueReadError and NoLicenceFileGenerated mark the licence
            // as read, so later calls skip ReadLicence. The three error statuses leave it unread,
            // so the next call tries again. Any other status falls to default, neither marking the
            // licence nor failing.
            switch (lStatus)
            {
                case Status_ReadLicence.NoError:
                    _licenceAlreadyRead = true;
                    break;
                case Status_ReadLicence.UpdateAvailable:
                    _licenceAlreadyRead = true;
                    break;
                case Status_ReadLicence.LicenceFileNotFound:
                    lLicenceUsageStatus = LicenceUsageStatus.Error;
                    break;
                case Status_ReadLicence.ValueReadError:
                    _licenceAlreadyRead = true;
                    break;
                case Status_ReadLicence.NoLicenceFileGenerated:
                    _licenceAlreadyRead = true;
                    break;
                case Status_ReadLicence.UnspecifiedError:
                    lLicenceUsageStatus = LicenceUsageStatus.Error;
                    break;
                case Status_ReadLicence.UpdateFailure:
                    lLicenceUsageStatus = LicenceUsageStatus.Error;
                    break;
                default:
                    break;
            }

            if (lLicenceUsageStatus != LicenceUsageStatus.Error)
            {
                // The usage is built from the global user environment, but the result is stored on
                // aEnvironment.
                lLicenceUsageStatus = CreateLicenceUsage(RightsManager.UserEnvironment, aContext, sLicenceCoreData, aLoginLicence, out var lLicenceUsage);
                aEnvironment.LicenceUsage = lLicenceUsage;
            }

            LicenceServerCallStatus = ServerCallStatus.Sending;
            var lClient = new GartetixXClient();
            // The client receives the status field by reference. Whatever it leaves there is
            // overwritten with Success right after it returns.
            UpdateInfos = lClient.TransferLicenceToServer(null, null, null, null, ref LicenceServerCallStatus);

            LicenceServerCallStatus = ServerCallStatus.Success;

            return lLicenceUsageStatus;
        }

        /// <summary>
        /// Backend-side check that builds core data and an environment for the given user, then
        /// reserves a seat with aLoginLicence set to true. It returns true only for Success or
        /// ContinueServerSideLogIn, and in that case normalises aLicenceStatus to Success. Any
        /// other status is logged at Info level and returns false, with the original status kept.
        /// </summary>
        public static bool CheckLicenceCoreDataLicence(Entities aContext, int aGartetixXUserId, out LicenceCoreData aLicenceCoreData, out CurrentUserEnvironment aEnvironment, out LicenceUsageStatus aLicenceStatus)
        {
            var lLicenceReady = true;

            aLicenceCoreData = CreateLicenceCoreDate(aContext, aGartetixXUserId, out aEnvironment);

            aLicenceStatus = CreateLicenceUsage(aEnvironment, aContext, aLicenceCoreData, true, out var lLicenceUsage);

            if (aLicenceStatus == LicenceUsageStatus.ContinueServerSideLogIn || aLicenceStatus == LicenceUsageStatus.Success)
            {
                aLicenceStatus = LicenceUsageStatus.Success;
                lLicenceReady = true;
            }
            else
            {
                lLicenceReady = false;
                switch (aLicenceStatus)
                {
                    case LicenceUsageStatus.LicencesInUse:
                        aEnvironment.Log(ErrorLogLevel.Info, $"{nameof(LicenceStaticTools)}.{nameof(CheckLicenceCoreDataLicence)}", "Licences all in use for Mandate.");
                        break;
                    case LicenceUsageStatus.DemoPeriodOver:
                        aEnvironment.Log(ErrorLogLevel.Info, $"{nameof(LicenceStaticTools)}.{nameof(CheckLicenceCoreDataLicence)}", "Demo Period over for Mandate.");
                        break;
                    default:
                        aEnvironment.Log(ErrorLogLevel.Info, $"{nameof(LicenceStaticTools)}.{nameof(CheckLicenceCoreDataLicence)}", "An error occured reading and reserving licence for Mandate.");
                        break;
                }
            }

            return lLicenceReady;
        }

        /// <summary>
        /// Builds the core data for a licence check, with one branch per application family, and
        /// returns the environment to use through aEnvironment. Only the ProADMBackend branch uses
        /// aLicenceUserId, loading that user's web rights and settings. The other backend family
        /// loads settings for the global environment. Every other family copies four values from
        /// sLicenceXFile into the shared sLicenceCoreData and reloads the current user's rights.
        /// </summary>
        public static LicenceCoreData CreateLicenceCoreDate(Entities aContext, int aLicenceUserId, out CurrentUserEnvironment aEnvironment)
        {
            LicenceCoreData lLicenceCoreData = null;

            if(RightsManager.CurrentApplicationFamily == GartetixApplicationFamily.ProADMBackend)
            {
                aEnvironment = RightsManager.LoadWebUserRights(null, aLicenceUserId, aContext, true, loadUserPersonalSettings: true);
                lLicenceCoreData = XControllerDataLoad.GetLicenceCoreDataFromSettings(aEnvironment, aContext);
                // Machine values are read synchronously here, unlike the client path, where
                // GetSystemInfoTask fills them later.
                lLicenceCoreData.LocalIPAddress = Tools.SystemTools.GetLocalIPAddress();
                lLicenceCoreData.ComputerName = Environment.MachineName;
                lLicenceCoreData.SystemFingerprint = Tools.FingerPrint.Value();
                lLicenceCoreData.IsCurrentlyInLaptopMode = false;
                // Setting the shared flag here also makes any later ReadLicence call in this
                // process return at once.
                _licenceAlreadyRead = true;
            }
            else if (RightsManager.CurrentApplicationFamily == GartetixApplicationFamily.GartetixXBackend)
            {
                lLicenceCoreData = XControllerDataLoad.GetLicenceCoreDataFromSettings(RightsManager.UserEnvironment, aContext);
                aEnvironment = new CurrentUserEnvironment(RightsManager.UserEnvironment.CurrentUser, RightsManager.UserEnvironment.DefaultUser, null);
                lLicenceCoreData.LocalIPAddress = Tools.SystemTools.GetLocalIPAddress();
                lLicenceCoreData.ComputerName = Environment.MachineName;
                lLicenceCoreData.SystemFingerprint = Tools.FingerPrint.Value();
            }
            else
            {
                // Returns the shared object itself, not a copy, so the assignments below are seen
                // through both references and by any later reader of sLicenceCoreData.
                lLicenceCoreData =          sLicenceCoreData;

                sLicenceCoreData.LicenceNumber		    =	sLicenceXFile.LicenceNumber;
                // The file's AvailableActivations becomes the regular seat limit that LoginLicence
                // compares against.
                sLicenceCoreData.MaxAvailableLicences   =   sLicenceXFile.AvailableActivations;
                sLicenceCoreData.LicenceType            =	sLicenceXFile.LicenceType;
                sLicenceCoreData.LicenceDays            =	sLicenceXFile.AvailableDays;

                RightsManager.LoadCurrentUserRights(RightsManager.UserEnvironment, true, true);
                aEnvironment = new CurrentUserEnvironment(RightsManager.UserEnvironment.CurrentUser, RightsManager.UserEnvironment.DefaultUser, null);
            }
            return lLicenceCoreData;
        }

        /// <summary>
        /// Fills a LicenceUsage from the environment and core data. When aLoginLicence is true it
        /// reserves the seat through LoginLicence; otherwise it returns ContinueServerSideLogIn
        /// without touching the database. Backend families get a new usage and log on each call.
        /// Client families reuse the environment's existing usage object and the shared
        /// _licenceLog, so aEnvironment.LicenceUsage must be set for them.
        /// </summary>
        public static LicenceUsageStatus CreateLicenceUsage(CurrentUserEnvironment aEnvironment, Entities aContext, LicenceCoreData aLicenceCoreData, bool aLoginLicence, out LicenceUsage aLicenceUsage)
        {
            if (RightsManager.CurrentApplicationFamily == GartetixApplicationFamily.ProADMBackend || RightsManager.CurrentApplicationFamily == GartetixApplicationFamily.GartetixXBackend)
            {
                aLicenceUsage = new LicenceUsage();
                aLicenceUsage.LicenceLog = new LicenceLog();
            }
            else
            {
					aLicenceUsage	= aEnvironment.LicenceUsage;
                aLicenceUsage.LicenceLog = _licenceLog;
            }

            aLicenceUsage.UserID						= aEnvironment.CurrentUser.UserID;
            aLicenceUsage.LocalIPAddress				= aLicenceCoreData.LocalIPAddress;
            // Creation time and last connection time get the same local time; LicenceCleanup
            // compares the latter against a point 15 minutes in the past.
            aLicenceUsage.CreationDate					= DateTime.Now;
            aLicenceUsage.ClientLastConnectionDate		= DateTime.Now;
            aLicenceUsage.GartetixUserName                = aEnvironment.CurrentUser.UserName;
            aLicenceUsage.IsCurrentlyInLaptopMode       = aLicenceCoreData.IsCurrentlyInLaptopMode;
            aLicenceUsage.LicenceType					= aLicenceCoreData.LicenceType;
            aLicenceUsage.ComputerName					= aLicenceCoreData.ComputerName;
            aLicenceUsage.SystemFingerprint				= aLicenceCoreData.SystemFingerprint;
            aLicenceUsage.LicenceNumber                 = aLicenceCoreData.LicenceNumber;
            // The SupportMaster central right sets IsCollabLicence, and that flag decides which
            // pool LoginLicence counts the usage in.
            aLicenceUsage.IsCollabLicence               = RightsManager.GetCurrentCentralRight(aEnvironment, CentralRight.SupportMaster);

            LicenceUsageStatus lStatus;

            // A usage that already points at a saved log row reloads that row from the database,
            // replacing the attached object. A new one instead copies start time, user, PC, type,
            // IP and laptop flag into its log.
            if(aLicenceUsage.LicenceLogID != null && aLicenceUsage.LicenceLogID > 0)
            { 
                var lLicenceLogID = aLicenceUsage.LicenceLogID.Value;
                aLicenceUsage.LicenceLog = aContext.LicenceLogs.FirstOrDefault(s => s.LicenceLogID == lLicenceLogID);
            }
            else
            {
                aLicenceUsage.LicenceLog.StartDateTime = aLicenceUsage.ClientLastConnectionDate;
                aLicenceUsage.LicenceLog.UserID = aEnvironment.CurrentUserId;
                aLicenceUsage.LicenceLog.PCName = aLicenceUsage.ComputerName;
                aLicenceUsage.LicenceLog.LicenceType = aLicenceUsage.LicenceType;
                aLicenceUsage.LicenceLog.IpAddress = aLicenceUsage.LocalIPAddress;
                aLicenceUsage.LicenceLog.IsLaptopModus = aLicenceUsage.IsCurrentlyInLaptopMode;
            }

            // LoginLicence may return a different object, such as an existing row for the same
            // user and computer, so its result replaces aLicenceUsage.
            if (aLoginLicence)
            {
                aLicenceUsage = LoginLicence(aEnvironment, aContext, aLicenceUsage, aLicenceCoreData, out lStatus);
            }
            else
            {
                lStatus = LicenceUsageStatus.ContinueServerSideLogIn;
            }

            // For the XCTLogin family the work log shows the literal Passed instead of the status;
            // a null usage is logged as NULL.
            WorkLogger.Instance.Log(aEnvironment, aContext, WorkLogModule.ApplicationEnvironment, WorkLogMethod.Create, $"Login - LicenceStatus: {(RightsManager.CurrentApplicationFamily != GartetixApplicationFamily.XCTLogin ? (object)lStatus : "Passed")} | AppFamily: {RightsManager.CurrentApplicationFamily} | LicenceType: {(aLicenceUsage != null ? (object)aLicenceUsage.LicenceType : "NULL")} | LocalIP: {(aLicenceUsage != null ? aLicenceUsage.LocalIPAddress : "NULL")}");

            // Only backend families write the usage and its log back to the environment and to
            // _licenceLog here; for client families the caller assigns the returned usage, as
            // ReadAndSendLicenceToServer does.
            if (RightsManager.CurrentApplicationFamily == GartetixApplicationFamily.GartetixXBackend || RightsManager.CurrentApplicationFamily == GartetixApplicationFamily.ProADMBackend)
            {
                aEnvironment.LicenceUsage = aLicenceUsage;
                _licenceLog = aLicenceUsage.LicenceLog;
            }

            return lStatus;
        }

        /// <summary>
        /// Interactive variant used by LoginLicence. It runs the read and marks the licence as read
        /// for non-fatal statuses. For fatal statuses it shows a localized error dialog and ends
        /// the process with exit code 0. After a non-fatal read it copies IP, time stamps, user
        /// name, laptop flag, computer name and fingerprint from shared data, and type and number
        /// from the file, into aEnvironment.LicenceUsage.
        /// </summary>
        private static Status_ReadLicence ReadLicence(CurrentUserEnvironment aEnvironment)
        {
            var lStatus = Status_ReadLicence.NoError;

            // The initial NoError is overwritten through the out argument.
            ReadLicence(aEnvironment, out lStatus);

            var lError = false;
            var lErrorText = string.Empty;
            var lErrorCaption = string.Empty;

            // Fatal statuses share one caption and are grouped by message: unspecified or update
            // failure; file not found or more than one file; and one message each for pool path,
            // bin path, temp path, unpack and copy errors. Unlisted statuses fall to default and
            // are neither marked nor fatal.
            switch (lStatus)
            {
                case Status_ReadLicence.NoError:
                    _licenceAlreadyRead = true;
                    break;
                case Status_ReadLicence.UpdateAvailable:
                    _licenceAlreadyRead = true;
                    break;
                case Status_ReadLicence.ValueReadError:
                    _licenceAlreadyRead = true;
                    break;
                case Status_ReadLicence.NoLicenceFileGenerated:
                    _licenceAlreadyRead = true;
                    break;
                case Status_ReadLicence.UnspecifiedError:
                case Status_ReadLicence.UpdateFailure:
                    lError = true;
                    lErrorText = ProLocalization.resManError.GetString("UnspecifiedErrorClosingApplication");
                    lErrorCaption = ProLocalization.resManError.GetString("LicenceReadError");
                    break;
                case Status_ReadLicence.LicenceFileNotFound:
                case Status_ReadLicence.MoreThanOneLicenceFile:
                    lError = true;
                    lErrorText = ProLocalization.resManError.GetString("LicenceFileNotFound");
                    lErrorCaption = ProLocalization.resManError.GetString("LicenceReadError");
                    break;
                case Status_ReadLicence.PoolIDFilePathReadoutError:
                    lError = true;
                    lErrorText = ProLocalization.resManError.GetString("LicencePoolPathNotFound");
                    lErrorCaption = ProLocalization.resManError.GetString("LicenceReadError");
                    break;
                case Status_ReadLicence.BinPathReadError:
                    lError = true;
                    lErrorText = ProLocalization.resManError.GetString("LicenceBinPathNotFound");
                    lErrorCaption = ProLocalization.resManError.GetString("LicenceReadError");
                    break;
                case Status_ReadLicence.TempPathReadError:
                    lError = true;
                    lErrorText = ProLocalization.resManError.GetString("LicenceTmpPathNotFound");
                    lErrorCaption = ProLocalization.resManError.GetString("LicenceReadError");
                    break;
                case Status_ReadLicence.FileCouldNotBeUnpacked:
                    lError = true;
                    lErrorText = ProLocalization.resManError.GetString("LicenceCouldNotUnpack");
                    lErrorCaption = ProLocalization.resManError.GetString("LicenceReadError");
                    break;
                case Status_ReadLicence.FilCouldNotBeCopied:
                    lError = true;
                    lErrorText = ProLocalization.resManError.GetString("LicenceCouldNotCopy");
                    lErrorCaption = ProLocalization.resManError.GetString("LicenceReadError");
                    break;
                default:
                    break;
            }

            if (lError)
            {
                // Environment.Exit ends the process once the modal dialog closes, so the
                // assignments below run only for non-fatal statuses.
                MessageDialog.Show(lErrorText, lErrorCaption, MessageBoxButtons.OK, MessageDialogIcon.Error);
                Environment.Exit(0);
            }

            // Needs a usage on the environment and a non-null sLicenceXFile.
            aEnvironment.LicenceUsage.LocalIPAddress = sLicenceCoreData.LocalIPAddress;
            aEnvironment.LicenceUsage.CreationDate = DateTime.Now;
            aEnvironment.LicenceUsage.ClientLastConnectionDate = DateTime.Now;
            aEnvironment.LicenceUsage.GartetixUserName = RightsManager.UserEnvironment.CurrentUser.UserName;
            aEnvironment.LicenceUsage.IsCurrentlyInLaptopMode = sLicenceCoreData.IsCurrentlyInLaptopMode;
            aEnvironment.LicenceUsage.LicenceType = sLicenceXFile.LicenceType;
            aEnvironment.LicenceUsage.ComputerName = sLicenceCoreData.ComputerName;
            aEnvironment.LicenceUsage.SystemFingerprint = sLicenceCoreData.SystemFingerprint;
            aEnvironment.LicenceUsage.LicenceNumber = sLicenceXFile.LicenceNumber;
            aEnvironment.LicenceUsage.IsCollabLicence = RightsManager.GetCurrentCentralRight(RightsManager.UserEnvironment, CentralRight.SupportMaster);

            return lStatus;
        }

        #endregion

        #region Demo-Licence Info Lesen

        /// <summary>
        /// A negative LiteVersion in the licence file selects the lite database, and zero or a
        /// positive value selects the full one; for example, -1 gives LiteDataBase and 0 gives
        /// FullDataBase.
        /// </summary>
        public static ApplicationMode GetApplicationMode()
        {
            if (sLicenceXFile.LiteVersion < 0)
            {
                return ApplicationMode.LiteDataBase;
            }
            else
            {
                return ApplicationMode.FullDataBase;
            }
        }

        /// <summary>
        /// ReadLicence calls this after a successful decrypt and before it opens its database
        /// context.
        /// </summary>
        public static void SetCurrentStateApplicationMode()
        {
            CurrentState.ApplicationMode = GetApplicationMode();
        }
        #endregion

        #region Licenz Info Merken

        /// <summary>
        /// Marks the environment's saved usage row and its log as laptop mode and refreshes the
        /// last connection time, so LicenceCleanup no longer removes the row for inactivity. Any
        /// failure, including no row with that ID, is logged and returns false.
        /// </summary>
        public static bool ChangeLicenceToLaptopMode(Entities aContext, CurrentUserEnvironment aEnvironment)
        {
            try
            {
                var lLicenceUsage = aContext.LicenceUsages.Find(aEnvironment.LicenceUsage.LicenceUsageID);
                lLicenceUsage.ClientLastConnectionDate = DateTime.Now;
                lLicenceUsage.IsCurrentlyInLaptopMode = true;

                // The log is optional: a usage without a matching log row is still switched.
                var lLicenceLog = aContext.LicenceLogs.FirstOrDefault(s => s.LicenceLogID == lLicenceUsage.LicenceLogID);
                if (lLicenceLog != null)
                {
                    lLicenceLog.IsLaptopModus = true;
                    aContext.Entry(lLicenceLog).State = EntityState.Modified;
                }

                aContext.Entry(lLicenceUsage).State = EntityState.Modified;
                aContext.SaveChanges();
                return true;
            }
            catch (Exception e)
            {
                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "LicenceStaticTools.ChangeLicenceToLaptopMode", e);
                return false;
            }
        }

        /// <summary>
        /// Ends laptop mode for the first laptop-mode usage found under the given user's name. If
        /// that usage belongs to the currently logged-in user, the row is kept and only the flags
        /// change, so the seat stays held. For any other user the row is deleted and its log closed
        /// as a clean shutdown or as taken offline by an admin. Returns false when the user or such
        /// a usage is not found, or on error.
        /// </summary>
        public static bool ChangeLicenceBackFromLaptopMode(Entities aContext, int aUserID, bool aTakenOfflineByAdmin = false)
        {
            try
            {
                var lUser = aContext.Users.Find(aUserID);
                if (lUser != null)
                {
                    // Matches by user name, not ID; if several laptop-mode rows exist for that
                    // name, only the first is handled.
                    var lLicenceUsage = aContext.LicenceUsages.FirstOrDefault(s => s.GartetixUserName == lUser.UserName && s.IsCurrentlyInLaptopMode);

                    if (lLicenceUsage != null && lLicenceUsage.GartetixUserName == RightsManager.UserEnvironment.CurrentUser.UserName)
                    {
                        lLicenceUsage.ClientLastConnectionDate = DateTime.Now;
                        lLicenceUsage.IsCurrentlyInLaptopMode = false;

                        var lLicenceLog = aContext.LicenceLogs.FirstOrDefault(s => s.LicenceLogID == lLicenceUsage.LicenceLogID);
                        if (lLicenceLog != null)
                        {
                            lLicenceLog.IsLaptopModus = false;
                            lLicenceLog.WasLaptopModus = true;
                            aContext.Entry(lLicenceLog).State = EntityState.Modified;
                        }

                        aContext.Entry(lLicenceUsage).State = EntityState.Modified;
                        aContext.SaveChanges();
                        return true;
                    }
                    else if (lLicenceUsage != null)
                    {
                        // If no log row matches, the assignments below throw, nothing is saved and
                        // the catch returns false.
                        var lLicenceLog = aContext.LicenceLogs.FirstOrDefault(s => s.LicenceLogID == lLicenceUsage.LicenceLogID);
                        lLicenceLog.EndDateTime = DateTime.Now;
                        lLicenceLog.IsLaptopModus = false;
                        lLicenceLog.WasLaptopModus = true;
                        // For example, aTakenOfflineByAdmin true gives CleanShutdown false and
                        // TakenOfflineByAdmin true; the default false gives the opposite.
                        lLicenceLog.CleanShutdown = !aTakenOfflineByAdmin;
                        lLicenceLog.TakenOfflineByAdmin = aTakenOfflineByAdmin;
                        aContext.Entry(lLicenceLog).State = EntityState.Modified;

                        // Both changes go out in one SaveChanges call, so the log update and the
                        // delete are committed together.
                        aContext.Entry(lLicenceUsage).State = EntityState.Deleted;
                        aContext.SaveChanges();

                        return true;
                    }
                    return false;
                }
                return false;
            }
            catch (Exception e)
            {
                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "LicenceStaticTools.ChangeLicenceToLaptopMode", e);
                return false;
            }
        }
        #endregion

        #region Licence Usage

        /// <summary>
        /// Reserves a seat for aLicenceUsage, saves the result and returns the usage that now
        /// stands for this login, which may be an existing row. The steps run in order: log current
        /// usages, read the licence once for client families, remove idle usages, reuse a row for
        /// the same user and computer, then decide by account and licence type. Any exception sets
        /// Error and returns the usage as it was at that point.
        /// </summary>
        private static LicenceUsage LoginLicence(CurrentUserEnvironment aEnvironment, Entities aContext, LicenceUsage aLicenceUsage, LicenceCoreData aLicenceCoreData, out LicenceUsageStatus aStatus)
        {
            aStatus = LicenceUsageStatus.Unknown;
            try
            {
                // Loads every usage row only to log its LicenceTag at Info level.
                var lLicenceUsagesBefore = aContext.LicenceUsages.ToList();
                if (lLicenceUsagesBefore.Any())
                {
                    foreach (var lLicenceUsage in lLicenceUsagesBefore)
                    {
                        aEnvironment.Log(ErrorLogLevel.Info, "Licence Usage", lLicenceUsage.LicenceTag);
                    }
                }
                else
                {
                    aEnvironment.Log(ErrorLogLevel.Info, "Licence Usage", "No Licence's currently in use.");
                }

                // Backend families never read the file here. Client families read it only if no
                // earlier read succeeded, and a fatal read ends the process inside ReadLicence.
                if (!_licenceAlreadyRead && RightsManager.CurrentApplicationFamily != GartetixApplicationFamily.ProADMBackend && RightsManager.CurrentApplicationFamily != GartetixApplicationFamily.GartetixXBackend)
                {
                    ReadLicence(aEnvironment);
                }

                // Cleanup runs before any counting, so usages idle for more than 15 minutes take
                // no seats in the checks below; it saves its own changes.
                LicenceCleanup(aEnvironment, aContext);

                // A row with the same user name and computer name counts as the same login. Its
                // time stamp is refreshed and it replaces aLicenceUsage, so no second seat is
                // taken when the client starts again on the same PC.
                if (aContext.LicenceUsages.Any(s => s.GartetixUserName == aLicenceUsage.GartetixUserName && s.ComputerName == aLicenceUsage.ComputerName))
                {
                    var lFoundUsage = aContext.LicenceUsages.FirstOrDefault(s => s.GartetixUserName == aLicenceUsage.GartetixUserName && s.ComputerName == aLicenceUsage.ComputerName);
                    if (lFoundUsage != null)
                    {
                        aLicenceUsage = lFoundUsage;
                        aLicenceUsage.ClientLastConnectionDate = DateTime.Now;
                        aContext.Entry(aLicenceUsage).State = EntityState.Modified;
                        aLicenceUsage.LicenceLog = aContext.LicenceLogs.FirstOrDefault(s => s.LicenceLogID == aLicenceUsage.LicenceLogID);
                        aStatus = LicenceUsageStatus.Success;
                    }
                }

                // The branches below run only when no row was reused, and each one sets aStatus.
                // Refused logins add their log with Unsuccessful set but add no usage.
                if (aStatus == LicenceUsageStatus.Unknown)
                {
                    // Support master accounts always succeed, with the type switched to
                    // SupportMaster on both usage and core data; this branch adds no usage row.
                    if (aEnvironment.SupportMasterAccountInUse)
                    {
                        aLicenceUsage.LicenceType = LicenceTypes.SupportMaster;
                        aLicenceCoreData.LicenceType = LicenceTypes.SupportMaster;
                        aStatus = LicenceUsageStatus.Success;
                    }
                    else if (LicenceRightManager.IsDemoPeriodOver(aLicenceCoreData.LicenceDays, aContext))
                    {
                        // Reached when LicenceRightManager reports that the demo period for
                        // LicenceDays is over; no usage or log is added.
                        aStatus = LicenceUsageStatus.DemoPeriodOver;
                    }
                    else if (aLicenceCoreData.LicenceType == LicenceTypes.ReadMaster)
                    {
                        // ReadMaster licences split into collab, offline, existing laptop-mode and
                        // regular cases, checked in that order. Other licence types skip all seat
                        // counting and are simply added.
                        if (aEnvironment.IsCollabMode)
                        {
                            // Free collab seats are the file's read-only count minus all collab
                            // usages. For example, 5 allowed with 5 in use gives 0 and the login
                            // is refused; 5 allowed with 3 in use gives 2 and it succeeds.
                            var lCountFree = AvailableReadonlyLicences - aContext.LicenceUsages.Count(s => s.IsCollabLicence);
                            aLicenceUsage.LicenceLog.RemainingLicencesAtCheckIn = lCountFree;

                            if (lCountFree <= 0)
                            {
                                aStatus = LicenceUsageStatus.LicencesInUse;

                                var lCollabUsageCount = aContext.LicenceUsages.Count(s => s.IsCollabLicence);
                                var lRegulaUsageCount = aContext.LicenceUsages.Count(s => !s.IsCollabLicence);
                                var lCompleteUsageCount = aContext.LicenceUsages.Count();

                                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "LicenceStaticTools.LoginLicence", $"Licences all in Use (Collab) - IsCollab: {aEnvironment.IsCollabMode} | AvailableReadOnlyLicences: {AvailableReadonlyLicences} | AvailableRegularLicences: {aLicenceCoreData.MaxAvailableLicences} | CollabLicences in Use: {lCollabUsageCount} | Regular Licences in Use: {lRegulaUsageCount} | CompleteCount: {lCompleteUsageCount}");
                                aLicenceUsage.LicenceLog.Unsuccessful = true;
                                aContext.LicenceLogs.Add(aLicenceUsage.LicenceLog);
                            }
                            else
                            {
                                aContext.LicenceUsages.Add(aLicenceUsage);
                                aStatus = LicenceUsageStatus.Success;
                            }
                        }
                        else if (aEnvironment.IsInOfflineMode)
                        {
                            // Offline mode counts non-collab usages of the same licence type, and
                            // any existing one refuses the login. For example, 0 in use succeeds
                            // and 1 in use is refused.
                            var lCountFree = aContext.LicenceUsages.Count(s => s.LicenceType == aLicenceCoreData.LicenceType && !s.IsCollabLicence);
                            aLicenceUsage.LicenceLog.RemainingLicencesAtCheckIn = lCountFree;

                            if (lCountFree >= 1)
                            {
                                aStatus = LicenceUsageStatus.LicencesInUse;

                                var lCollabUsageCount = aContext.LicenceUsages.Count(s => s.IsCollabLicence);
                                var lRegulaUsageCount = aContext.LicenceUsages.Count(s => !s.IsCollabLicence);
                                var lCompleteUsageCount = aContext.LicenceUsages.Count();

                                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "LicenceStaticTools.LoginLicence", $"Licences all in Use (IsInLaptopMode) - IsInLaptopMode: {aEnvironment.IsInOfflineMode} | IsCollab: {aEnvironment.IsCollabMode} | AvailableReadOnlyLicences: {AvailableReadonlyLicences} | AvailableRegularLicences: {aLicenceCoreData.MaxAvailableLicences} | CollabLicences in Use: {lCollabUsageCount} | Regular Licences in Use: {lRegulaUsageCount} | CompleteCount: {lCompleteUsageCount}");
                                aLicenceUsage.LicenceLog.Unsuccessful = true;
                                aContext.LicenceLogs.Add(aLicenceUsage.LicenceLog);
                            }
                            else
                            {
                                aContext.LicenceUsages.Add(aLicenceUsage);
                                aStatus = LicenceUsageStatus.Success;
                            }
                        }
                        else if (aContext.LicenceUsages.Any(s => s.GartetixUserName == aLicenceUsage.GartetixUserName && s.IsCurrentlyInLaptopMode))
                        {
                            // A laptop-mode row under the same user name is taken over whatever
                            // the computer. Backend families return it as the usage; client
                            // families store it and its log on the environment and in _licenceLog.
                            // Its time stamp is refreshed and no new seat is added.
                            var lFoundUsage = aContext.LicenceUsages.Include(s => s.LicenceLog).FirstOrDefault(s => s.GartetixUserName == aLicenceUsage.GartetixUserName && s.IsCurrentlyInLaptopMode);
                            if (RightsManager.CurrentApplicationFamily == GartetixApplicationFamily.ProADMBackend || RightsManager.CurrentApplicationFamily == GartetixApplicationFamily.GartetixXBackend)
                            {
                                aLicenceUsage = lFoundUsage;
                            }
                            else
                            {
                                aEnvironment.LicenceUsage = lFoundUsage;
                                _licenceLog = lFoundUsage.LicenceLog;
                            }

                            lFoundUsage.ClientLastConnectionDate = DateTime.Now;
                            aContext.Entry(lFoundUsage).State = EntityState.Modified;
                            aStatus = LicenceUsageStatus.Success;
                        }
                        else if (aContext.LicenceUsages.Count(s => s.LicenceType == aLicenceCoreData.LicenceType && !s.IsCollabLicence) >= aLicenceCoreData.MaxAvailableLicences)
                        {
                            // Regular refusal happens when the count of non-collab usages of this
                            // type has reached MaxAvailableLicences, for example 3 in use with a
                            // limit of 3.
                            aStatus = LicenceUsageStatus.LicencesInUse;

                            var lCollabUsageCount = aContext.LicenceUsages.Count(s => s.IsCollabLicence);
                            var lRegulaUsageCount = aContext.LicenceUsages.Count(s => !s.IsCollabLicence);
                            var lCompleteUsageCount = aContext.LicenceUsages.Count();

                            ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "LicenceStaticTools.LoginLicence", $"Licences all in Use (Regular) - IsInLaptopMode: {aEnvironment.IsInOfflineMode} | IsCollab: {aEnvironment.IsCollabMode} | AvailableReadOnlyLicences: {AvailableReadonlyLicences} | AvailableRegularLicences: {aLicenceCoreData.MaxAvailableLicences} | CollabLicences in Use: {lCollabUsageCount} | Regular Licences in Use: {lRegulaUsageCount} | CompleteCount: {lCompleteUsageCount}");
                            aLicenceUsage.LicenceLog.RemainingLicencesAtCheckIn = 0;
                            aLicenceUsage.LicenceLog.Unsuccessful = true;
                            aContext.LicenceLogs.Add(aLicenceUsage.LicenceLog);
                        }
                        else
                        {
                            // Remaining seats are recorded before adding, so the log shows the
                            // count at check-in; for example, a limit of 5 with 2 in use records
                            // 3.
                            aLicenceUsage.LicenceLog.RemainingLicencesAtCheckIn = aLicenceCoreData.MaxAvailableLicences - aContext.LicenceUsages.Count(s => s.LicenceType == aLicenceCoreData.LicenceType && !s.IsCollabLicence);
                            aContext.LicenceUsages.Add(aLicenceUsage);
                            aStatus = LicenceUsageStatus.Success;
                        }
                    }
                    else
                    {
                        aContext.LicenceUsages.Add(aLicenceUsage);
                        aStatus = LicenceUsageStatus.Success;
                    }
                }

                // One save commits the added usage or the refused log, together with the time
                // stamp of a reused row.
                aContext.SaveChanges();
            }
            catch (Exception e)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "LicenceStaticTools.LoginLicence", e);
                aStatus = LicenceUsageStatus.Error;
            }

            return aLicenceUsage;
        }

        /// <summary>
        /// Removes every usage not in laptop mode whose last connection is more than 15 minutes
        /// old, closes each one's log as taken offline by absence by the calling user, writes one
        /// work-log entry listing them, and saves. Laptop-mode usages are kept however old they
        /// are. For example, at 10:20 a row last seen at 10:04 is removed, while one seen at 10:05
        /// is kept because the comparison is strict.
        /// </summary>
        private static void LicenceCleanup(CurrentUserEnvironment aEnvironment, Entities aContext)
        {
            var lCurrentDateMinusCheckMinutes = DateTime.Now.AddMinutes(-15);

            var lLicencesToDelete =
                aContext.LicenceUsages.Where(s => s.ClientLastConnectionDate < lCurrentDateMinusCheckMinutes && !s.IsCurrentlyInLaptopMode).ToList();

            var lRemovedLicenceUsageNames = new List<string>();

            foreach (var lLicenceUsageToDelete in lLicencesToDelete)
            {
                aEnvironment.Log(ErrorLogLevel.Info, "LicenceCleanup", $"Licence Usages removed due to inactivity:\nUser: {lLicenceUsageToDelete.GartetixUserName}\nSystemName: {lLicenceUsageToDelete.ComputerName}\nCreationDate: {lLicenceUsageToDelete.CreationDate}\nLastConnectionDate: {lLicenceUsageToDelete.ClientLastConnectionDate}\nCollab: {lLicenceUsageToDelete.IsCollabLicence}\nLaptopMode: {lLicenceUsageToDelete.IsCurrentlyInLaptopMode}\nLicenceId: {lLicenceUsageToDelete.LicenceUsageID}");
                lRemovedLicenceUsageNames.Add($"{lLicenceUsageToDelete.GartetixUserName}|{lLicenceUsageToDelete.ComputerName}({lLicenceUsageToDelete.LicenceUsageID})");

                var lLicenceLog = aContext.LicenceLogs.FirstOrDefault(s => s.LicenceLogID == lLicenceUsageToDelete.LicenceLogID);
                if (lLicenceLog != null)
                {
                    lLicenceLog.EndDateTime = DateTime.Now;
                    lLicenceLog.TakenOfflineByAbsence = true;
                    lLicenceLog.TakenOfflineByID = aEnvironment.CurrentUserId;
                }
            }

            if (lRemovedLicenceUsageNames.Any())
            {
                WorkLogger.Instance.Log(aEnvironment, aContext, WorkLogModule.ApplicationEnvironmentSettings, WorkLogMethod.Delete, $"Licence Usages removed due to inactivity: {string.Join(",", lRemovedLicenceUsageNames)}", aEnvironment.CurrentUser.UserID);
            }

            // Removals and log changes are saved together; with nothing to remove, SaveChanges has
            // nothing to write.
            aContext.LicenceUsages.RemoveRange(lLicencesToDelete);
            aContext.SaveChanges();
        }

        /// <summary>
        /// Heartbeat for a held seat: a parameterised SQL update sets the row's last connection
        /// time and stores the fingerprint. If no row is updated, for example because
        /// LicenceCleanup removed it, it tries to log in again through LoginLicence and succeeds
        /// only if a seat is still free. It returns false, logged at Info level, for an unset usage
        /// ID or a refused re-login.
        /// </summary>
        public static bool UpdateLicence(CurrentUserEnvironment aEnvironment, Entities aContext)
        {
            var lSuccess = false;
            try
            {
                if (aEnvironment.LicenceUsage.LicenceUsageID > 0)
                {
                    // getdate() takes the time from the database server's clock, while
                    // LicenceCleanup compares against DateTime.Now on the client.
                    string lSqlLicenceUsageUpdate = $"update LicenceUsages set ClientLastConnectionDate = getdate(), SystemFingerprint = @p0 where LicenceUsageID = @p1;";
                    // @p0 and @p1 are bound, in that order, to the fingerprint and the usage ID.
                    int lLicenceUpdates = aContext.Database.ExecuteSqlCommand(lSqlLicenceUsageUpdate, aEnvironment.LicenceUsage.SystemFingerprint, aEnvironment.LicenceUsage.LicenceUsageID);
                    if (lLicenceUpdates > 0)
                    {
                        lSuccess = true;
                    }
                    else
                    {
                        aEnvironment.Log(ErrorLogLevel.Info, "LicenceStaticTools.UpdateLicence", "Could not update Licence with ID " + aEnvironment.LicenceUsage.LicenceUsageID);
                        // The re-login uses the shared sLicenceCoreData, and the environment's
                        // usage is replaced with whatever LoginLicence returns, even when the
                        // status is not Success.
                        var lLicenceLoginResult = LoginLicence(aEnvironment, aContext, aEnvironment.LicenceUsage, sLicenceCoreData, out var lCheckInStatus);
                        aEnvironment.LicenceUsage = lLicenceLoginResult;
                        switch (lCheckInStatus)
                        {
                            case LicenceUsageStatus.Success:
                                aEnvironment.Log(ErrorLogLevel.Info, "LicenceStaticTools.UpdateLicence", "Licences still available, logged in anew.");
                                lSuccess = true;
                                break;
                            case LicenceUsageStatus.LicencesInUse:
                                // The exceptions thrown here are caught below, so the caller only
                                // sees false.
                                throw new Exception("Current aLicenceUsage.ID is not found and all Licences are in use.");
                            case LicenceUsageStatus.Error:
                            case LicenceUsageStatus.Unknown:
                            default:
                                throw new Exception($"Current aLicenceUsage.ID is not found and could not be logged in due to: {lCheckInStatus.ToString()}");
                        }
                    }
                }
                else
                {
                    aEnvironment.Log(ErrorLogLevel.Info, "LicenceStaticTools.UpdateLicence", "aLicenceUsage not correctly Initialized.");
                    throw new Exception("Current aLicenceUsage.ID is not valid.");
                }
            }
            catch (Exception e)
            {
                aEnvironment.Log(ErrorLogLevel.Info, "LicenceStaticTools.UpdateLicence", "Error while updating Licence.", e);
                lSuccess = false;
            }

            return lSuccess;
        }

        /// <summary>
        /// Runs the idle cleanup, then deletes this environment's usage row and closes its log as a
        /// clean shutdown by the current user. A usage in laptop mode, or one already gone, is left
        /// as it is and the method still returns true. It returns false only after an exception,
        /// which is logged.
        /// </summary>
        public static bool LogoutLicence(CurrentUserEnvironment aEnvironment, Entities aContext)
        {
            try
            {
                LicenceCleanup(aEnvironment, aContext);
                // The lookup is by ID, so an ID without a row matches nothing and nothing is
                // deleted.
                var lLicenceUsageToDelete = aContext.LicenceUsages.FirstOrDefault(s => s.LicenceUsageID == aEnvironment.LicenceUsage.LicenceUsageID);
                if (lLicenceUsageToDelete != null && !lLicenceUsageToDelete.IsCurrentlyInLaptopMode)
                {
                    var lLicenceLog = aContext.LicenceLogs.FirstOrDefault(s => s.LicenceLogID == lLicenceUsageToDelete.LicenceLogID);
                    lLicenceLog.EndDateTime = DateTime.Now;
                    lLicenceLog.CleanShutdown = true;
                    lLicenceLog.TakenOfflineByID = aEnvironment.CurrentUserId;

                    // Only the usage row is removed; the log row stays as history with its end
                    // time set.
                    aContext.LicenceUsages.Remove(lLicenceUsageToDelete);
                    aContext.SaveChanges();
                }

                return true;
            }
            catch (Exception e)
            {
                aEnvironment.Log(ErrorLogLevel.Error, "LicenceStaticTools.LogoutLicence", e);
                return false;
            }
        }

        #endregion
    }
}
