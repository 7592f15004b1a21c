/*
 * Posts licence data to a server as one JSON object and reports the outcome through an enum passed
 * by ref. The address comes from the INI file at IniTools.IniFilePath. The four arguments are
 * serialized under the property names LicenceCoreData, LicenceXFile, LicenceUsage and User, and
 * the reply is read as a list of UpdateInfo. Exceptions raised inside the try are logged and
 * turned into Failed with an empty list.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;
using Gartetix.GartetixX.Data;
using Gartetix.GartetixX.Log;

namespace Gartetix.GartetixX.ConnectionClient
{
    /// <summary>
    /// TransferLicenceToServer sets only Success and Failed.
    /// </summary>
    public enum ServerCallStatus
    {
        Evaluating,
        Loading,
        Sending,
        Success,
        Failed
    }

    public class UpdateInfo
    {
    }

    public class GartetixXClient
    {
        /// <summary>Die Adresse des Lizenzservers steht in der INI Datei: [LicenceServer] Address=...</summary>
        public List<UpdateInfo> TransferLicenceToServer(LicenceCoreData aLicenceCoreData, LicenceXFile aLicenceXFile, LicenceUsage aLicenceUsage, User aUser, ref ServerCallStatus aStatus)
        {
            // Read before the try so the address is also available to the log message. A missing
            // file, section or key yields string.Empty.
            var lAddress = Tools.IniTools.INIRead("LicenceServer", "Address", string.Empty, Tools.IniTools.IniFilePath);
            try
            {
                using (var lWebClient = new WebClient())
                {
                    lWebClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                    var lAnswer = lWebClient.UploadString(lAddress, JsonSerializer.Serialize(new { LicenceCoreData = aLicenceCoreData, LicenceXFile = aLicenceXFile, LicenceUsage = aLicenceUsage, User = aUser }));
                    // Set as soon as the upload returns, before deserialization. If the reply is
                    // not a JSON array, the catch overwrites it with Failed.
                    aStatus = ServerCallStatus.Success;
                    return JsonSerializer.Deserialize<List<UpdateInfo>>(lAnswer);
                }
            }
            catch (Exception e)
            {
                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "GartetixXClient.TransferLicenceToServer", $"Licence transfer to '{lAddress}' refused or unanswered.", e);
                aStatus = ServerCallStatus.Failed;
                return new List<UpdateInfo>();
            }
        }
    }
}
