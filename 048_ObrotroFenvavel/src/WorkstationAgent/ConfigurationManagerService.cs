/*
 * Receives the configuration that the controller pushes to this workstation and turns it into
 * local state, policy files and ICA protocol configuration. Set first records the broker version
 * and whether the farm uses FullArmor, then hands the worker settings to ProcessWorkerSettings.
 * That method fills the shared worker state cache, writes the decompressed policy rule files and,
 * unless background evaluation is on, writes filter values to the registry and triggers policy
 * evaluation. Set then merges the incoming ICA settings with the registry values and passes them
 * to the stack controller. All state is held in static fields that Initialize must set before any
 * request arrives, and every failure is reported as a SetResult instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceModel;
using System.Xml;
using Obrotro.Fenvavel.FenvavelController.DynamicDataStore;
using Obrotro.Fenvavel.DorraZo;
using Obrotro.Fenvavel.Protocol.Controller;
using Obrotro.Fenvavel.Protocol.Worker;
using Obrotro.GroupPolicy.Accessors;
using CacheSetting = Obrotro.GroupPolicy.Accessors.CacheSetting;
using Obrotro.ICA;
using Obrotro.Portica.Sdk;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    /// <summary>
    /// PerCall gives each request a new instance, so anything that has to outlive a call is kept in
    /// the static fields below.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class ConfigurationManagerService : IConfiguration
    {
        /// <summary>
        /// Chunk size, in bytes, that DecompressPolicyBlob reads from the gzip stream on each pass.
        /// </summary>
        const int DecompressBufferSize = 1024;
        /// <summary>
        /// Shared by every per-call instance and assigned only in Initialize, so it is null until
        /// Initialize has run.
        /// </summary>
        static IWorkerStateCache workerStateCache;
        /// <summary>
        /// Copied once from the cache in Initialize; a later change to the cache's
        /// BackgroundPolicyEval is not seen here until Initialize is called again.
        /// </summary>
        static bool m_BackgroundPolicyEval = false;

        /// <summary>
        /// Must run before the service host accepts calls, because Set and the helpers use
        /// workerStateCache without checking it for null.
        /// </summary>
        public static void Initialize(IWorkerStateCache cache)
        {
            workerStateCache = cache;
            m_BackgroundPolicyEval = workerStateCache.BackgroundPolicyEval;
        }

        /// <summary>
        /// Runs in two stages: a guarded worker-settings stage whose errors are only logged, then
        /// the ICA protocol stage whose errors decide the returned SetResult.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "We don't want any kind of exception to terminate (abort) the service, we log it instead")]
        public SetResult Set(SetRequest request)
        {
            DorraZo.Log.TraceMsg("=========>>>>> CONNECTION STARTING POINT ConfigurationManagerService.Set enter");
            SetResult result = SetResult.Success;
            try
            {
                // We are also including broker version in pica session
                string brokerVersion = "0.0.0.0";
                bool fullArmorPresent;
                // This inner catch keeps a failure in the broker version, worker settings or
                // policy step from blocking the ICA protocol settings that follow.
                try
                {
                    // The presence of BrokerVersion alone decides fullArmorPresent; when it is
                    // absent, monitors are disabled and the default version string is recorded.
                    if (null != request.WorkerSettings.BrokerVersion)
                    {
                        fullArmorPresent = true;
                        brokerVersion = request.WorkerSettings.BrokerVersion.ToString();
                    }
                    else
                    {
                        fullArmorPresent = false;
                        brokerVersion = "0.0.0.0";
                        MonitorManagement.DisableMonitors();
                    }

                    // The FullArmor flag is stored before ProcessWorkerSettings runs, so anything
                    // that reads the cache during that call sees the new value.
                    workerStateCache.FullArmorFarm = fullArmorPresent;
                    ConfigurationManagerService.ProcessWorkerSettings(request.WorkerSettings);
                    // We have to process the worker settings much early in case the FullArmor are installed
                    // but the policies are not in place.

                    // Write the broker version to PortICA Session parameters
                    DorraZo.Log.TraceMsg("Broker Version {0}", brokerVersion);
                    DorraZo.Log.TraceMsg("FullArmor Present {0}", fullArmorPresent.ToString());
                    // Opens the PortICA session parameters with a lock and preloaded cache, then
                    // writes both values into them.
                    PicaSessionParametersAccessors pica = new PicaSessionParametersAccessors(
                        LockSetting.Yes,
                        CacheSetting.Preload);
                    PolicyWriter.SetSetting(pica, "BrokerVersion", brokerVersion);
                    PolicyWriter.SetSetting(pica, "FullArmorFarm", fullArmorPresent);
                }
                catch (Exception ex)
                {
                    DorraZo.Log.TraceMsg("Broker Version Exception {0}", ex.ToString());
                }

                // Picks the first protocol entry whose name matches the ICA capability, ignoring
                // case; null when there is none.
                XmlElement protocolSelectionSettings = FindProtocolSettings(Capability.IcaProtocol.ToString(), request.ProtocolSettings);

                // With no ICA element, or an element with no children, nothing is sent to the
                // stack controller and Set returns Success.
                if ((protocolSelectionSettings != null) && (protocolSelectionSettings.HasChildNodes))
                {
                    String mergedData = null;
                    // The helper is disposed before the merged XML is logged and sent; only the
                    // OuterXml string is kept from it.
                    using (ConfigurationSettingsHelper configurationHelper = new ConfigurationSettingsHelper())
                    {
                        // Read current settings from registry and merge with incoming settings
                        mergedData = configurationHelper.ReadRegistrySettingsAndMerge(protocolSelectionSettings).OuterXml;
                    }
                    result = SetResult.Success;

                    DorraZo.Log.TraceMsg("ICA Config ==>  {0}", mergedData);
                    // Add incoming vda settings to the nextGotoConfig performed by the controller.
                    workerStateCache.StackController.SetConfiguration(mergedData);
                }
            }
            catch (FaultException<ConfigurationError> ex)
            {
                // Maps the PortICA error reason to a result: InternalError is Retryable and the
                // three other listed reasons are Failure; any reason not listed leaves result at
                // the Success set before the try.
                DorraZo.Log.TraceMsg("ConfigurationManagerService.Set Exception while passing settings to PortIca reason<{0}>, description<{1}>",
                    ex.Detail.Reason, ex.Detail.Description);
                switch (ex.Detail.Reason)
                {
                    case Portica.Sdk.ConfigurationError.ErrorReason.UpdateTrumpedAndDiscarded:
                        result = SetResult.Failure;
                        break;

                    case Portica.Sdk.ConfigurationError.ErrorReason.SchemaValidationFailed:
                        result = SetResult.Failure;
                        break;

                    case Portica.Sdk.ConfigurationError.ErrorReason.InternalError:
                        result = SetResult.Retryable; //This may be possible on a restart
                        break;

                    case Portica.Sdk.ConfigurationError.ErrorReason.InvalidArguments:
                        result = SetResult.Failure;
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception other than the ConfigurationError fault ends here; the more
                // specific catch above has to stay first, or it is never reached.
                DorraZo.Log.TraceErr("ConfigurationManagerService.Set Exception:{0}", ex.ToString());
                result = SetResult.Failure;
            }

            DorraZo.Log.TraceMsg("ConfigurationManagerService.Set exit return<{0}>", result);
            return result;
        }

        /// <summary>
        /// Because of Conditional("DEBUG"), calls to this method are compiled only in DEBUG builds;
        /// it writes the merged XML to a fixed file and logs any write error.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
                       Justification = "We don't ant any kind of exception to terminate the agent we will log the error")]
        [Conditional("DEBUG")]
        private static void WritePicaConfig(String mergedData)
        {
            try
            {
                TextWriter writer = new StreamWriter("c:\\xml\\picaConfig.xml");
                writer.WriteLine(mergedData);
                writer.Close();
            }
            catch (Exception ex)
            {
                DorraZo.Log.TraceMsg("Error {0} while saving picaConfig.xml. Exception type {1}", ex.Message, ex.GetType());
            }
        }

        /// <summary>
        /// Returns the Settings of the first matching entry; a null list or no match gives null,
        /// which Set treats as having no ICA settings.
        /// </summary>
        private static XmlElement FindProtocolSettings(string protocolName, IList<ProtocolSettings> protocolSettings)
        {
            XmlElement settings = null;
            if (protocolSettings != null)
            {
                foreach (ProtocolSettings ps in protocolSettings)
                {
                    if (ps.ProtocolName.Equals(protocolName, StringComparison.OrdinalIgnoreCase))
                    {
                        settings = ps.Settings;
                        break;
                    }
                }
            }

            return settings;
        }

        /// <summary>
        /// Adds a DataEntry only for a non-empty value, so an empty or null value leaves that key
        /// out of the cache update and is only logged.
        /// </summary>
        private static void SetSettingsStringItem(String key, String keyElementName, String value, List<DataEntry> data)
        {
            if (!String.IsNullOrEmpty(value))
            {
                DorraZo.Log.TraceMsg(
                        "ConfigurationManagerService.ProcessWorkerSettings() - Received {0} '{1}' from controller",
                        keyElementName, value);

                data.Add(new DataEntry(key, value));
            }
            else
            {
                DorraZo.Log.TraceMsg(
                        "ConfigurationManagerService.ProcessWorkerSettings() - {0} is empty",
                        keyElementName);
            }
        }

        /// <summary>
        /// A null WorkerSettings returns at once, before any purge, so the existing cache data,
        /// policy files and registry values stay as they were.
        /// </summary>
        private static void ProcessWorkerSettings(WorkerSettings workerSettings)
        {
            if (null == workerSettings)
            {
                return;
            }

            // Clears the old machine filter input values before the new settings are stored.
            FullArmorHelper.PurgeMachineFilterInputValues();

            // List of settings to be set into DynamicDataStore
            List<DataEntry> dataList = new List<DataEntry>();

            SetSettingsStringItem("Workstation.StateValues.ProductLicenseName", "ProductLicenseName",
                        workerSettings.ProductLicenseName, dataList);
            SetSettingsStringItem("Workstation.StateValues.ProductEdition", "ProductEdition",
                        workerSettings.ProductEdition, dataList);
            SetSettingsStringItem("Workstation.StateValues.LicensingModel", "LicensingModel",
                        workerSettings.LicensingModel, dataList);
            SetSettingsStringItem("Workstation.StateValues.LicenseBurnInDate", "LicenseBurnInDate",
                        workerSettings.LicenseBurnInDate, dataList);
            SetSettingsStringItem("Workstation.StateValues.LicenseServerName", "LicenseServerName",
                        workerSettings.LicenseServerName, dataList);
            SetSettingsStringItem("Workstation.StateValues.DesktopGroup", "DesktopGroup",
                        workerSettings.DesktopGroupName, dataList);
            SetSettingsStringItem("Workstation.StateValues.DesktopGroupId", "DesktopGroupId",
                        workerSettings.DesktopGroupId, dataList);
            SetSettingsStringItem("Workstation.StateValues.FarmName", "FarmName",
                        workerSettings.FarmName, dataList);
            SetSettingsStringItem("Workstation.StateValues.FarmId", "FarmId",
                        workerSettings.FarmId, dataList);
            SetSettingsStringItem("Workstation.StateValues.DesktopCatalogName", "DesktopCatalogName",
                        workerSettings.DesktopCatalogName, dataList);
            SetSettingsStringItem("Workstation.StateValues.DesktopCatalogId", "DesktopCatalogId",
                        workerSettings.DesktopCatalogId, dataList);

            // Settings
            DorraZo.Log.TraceMsg(
                "ConfigurationManagerService.ProcessWorkerSettings() - Received HasValidLicense '{0}' from controller",
                workerSettings.HasValidLicense);
            // Added whatever its value, unlike the string items, so the cache always receives
            // HasValidLicense.
            dataList.Add(new DataEntry("Workstation.StateValues.HasValidLicense", workerSettings.HasValidLicense));

            // The UUID is passed through SetSettingsStringItem as a string, so a null one is left
            // out of the cache and only logged.
            if (workerSettings.DesktopTypeUuid != null)
            {
                SetSettingsStringItem("Workstation.StateValues.DesktopTypeUUID", "DesktopTypeUUID", workerSettings.DesktopTypeUuid.ToString(), dataList);
            }
            else
            {
                DorraZo.Log.TraceMsg("No DesktopTypeUuid was provided");
            }

            DorraZo.Log.TraceMsg(
                "ConfigurationManagerService.ProcessWorkerSettings() - Received LicenseServerPort '{0}' from controller",
                workerSettings.LicenseServerPort);
            // Added directly without the empty check, so the port entry is always in the update.
            dataList.Add(new DataEntry("Workstation.StateValues.LicenseServerPort", workerSettings.LicenseServerPort));

            SetSettingsStringItem("Workstation.StateValues.DesktopKind", "DesktopKind", workerSettings.DesktopKind, dataList);

            // DesktopOU is taken from the cache's own VdaOUGuid, not from the controller's
            // settings.
            SetSettingsStringItem("Workstation.StateValues.DesktopOU", "DesktopOU", workerStateCache.VdaOUGuid, dataList);

            // Desktop Tags
            string[] desktopTags = new string[0];
            if (null != workerSettings.DesktopTags)
            {
                desktopTags = workerSettings.DesktopTags
                    .Select(tag => tag.ToString()).ToArray();
            }
            dataList.Add(new DataEntry("Workstation.StateValues.DesktopTags", desktopTags));

            // Every collected entry is passed to the cache in a single call after the list is
            // complete.
            workerStateCache.SetData(dataList);

            // Write the blob for policies
            if (workerSettings.CurrentPolicyRuleVersion != null)
            {
                DorraZo.Log.TraceMsg("Received CurrentPolicyRuleVersion from controller : {0}",
                    workerSettings.CurrentPolicyRuleVersion);
                workerStateCache.CurrentSettingsVersion = workerSettings.CurrentPolicyRuleVersion;
                WritePolicyBlob(DecompressPolicyBlob(workerSettings.PolicyRules));
            }
            else
            {
                DorraZo.Log.TraceMsg("No CurrentPolicyRuleVersion was given");
            }

            // When background evaluation is off, this method writes the filter values and starts
            // evaluation itself, then resets the cached policy key.
            if (!m_BackgroundPolicyEval)
            {
                // Workaround - apply policies via FA engine
                using (IRegistryKey policyRoot = workerStateCache.RegistryKey.OpenSubkey(@"Policy", true))
                {
                    const string machinePolicy = "Machine";
                    // First, purge all user input values from the Registry, as this is based on session id.
                    FullArmorHelper.PurgeSessionFilterInputValues(policyRoot, machinePolicy);
                    using (IRegistryKey machinePolicyKey = policyRoot.CreateSubkey(machinePolicy))
                    {
                        // CreateSubkey can return null here; in that case no filter values are
                        // written, but evaluation is still triggered below.
                        if (null != machinePolicyKey)
                        {
                            using (IRegistryKey machinePolicyInputValues =
                                    machinePolicyKey.CreateSubkey("PolicyInputValues"))
                            {
                                FullArmorHelper.AddPolicyFilterValues(
                                    machinePolicyInputValues, "DesktopOU", workerStateCache.VdaOUGuid);
                                FullArmorHelper.AddPolicyFilterValues(
                                    machinePolicyInputValues, "DesktopKind", workerSettings.DesktopKind);
                                FullArmorHelper.AddPolicyFilterValues(
                                    machinePolicyInputValues, "DesktopTypeUUID", workerSettings.DesktopTypeUuid.ToString());
                                FullArmorHelper.AddPolicyFilterValues(
                                    machinePolicyInputValues, "DesktopTags", desktopTags);
                            }
                        }
                    }
                }

                // Runs only after every registry filter value has been written, so evaluation sees
                // the new values.
                FullArmorHelper.TriggerPolicyEvaluation();

                // Reset the internal value to force reload when needed upon next policy read.
                workerStateCache.ResetPolicyKey();
            }
        }

        /// <summary>
        /// Reads the gzip stream in 1024-byte chunks into a memory stream until Read returns 0; for
        /// example, 2500 decompressed bytes might arrive as 1024, 1024 and 452 before the final 0.
        /// </summary>
        static private byte[] DecompressPolicyBlob(byte[] data)
        {
            using (MemoryStream compressedBlobStream = new MemoryStream(data))
            {
                using (MemoryStream decompressedBlobStream = new MemoryStream())
                {
                    using (var gZipStream = new GZipStream(compressedBlobStream, CompressionMode.Decompress))
                    {
                        int bytesRead = 0;
                        do
                        {
                            var bytes = new byte[DecompressBufferSize];
                            while ((bytesRead = gZipStream.Read(bytes, 0, bytes.Length)) != 0)
                            {
                                decompressedBlobStream.Write(bytes, 0, bytesRead);
                            }
                        } while (bytesRead != 0);
                    }
                    // ToArray copies the whole buffer into a new array, so the result stays valid
                    // after the streams are disposed.
                    return decompressedBlobStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Blob layout is two little-endian Int32 sizes, machine first and user second, followed by
        /// the machine bytes and then the user bytes; for sizes 10 and 0, the machine file gets 10
        /// bytes and the user file is left empty.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Do not want any sorts of exception to terminate the agent, we will log the error")]
        static private void WritePolicyBlob(byte[] blob)
        {
            // The paths are read before the try so the catch can log them.
            String machinePolicyFilePath = workerStateCache.MachinePolicyRulesFilePath;
            String userPolicyFilePath = workerStateCache.UserPolicyRulesFilePath;

            try
            {
                // FileMode.Create truncates both files before the blob is checked, so a null blob
                // leaves two empty policy files.
                using (FileStream MachineFileStream = new FileStream(machinePolicyFilePath, FileMode.Create))
                using (FileStream UserFileStream = new FileStream(userPolicyFilePath, FileMode.Create))
                {
                    if (blob != null)
                    {
                        using (MemoryStream blobStream = new MemoryStream(blob))
                        using (BinaryReader reader = new BinaryReader(blobStream))
                        {
                            int machinePolicyBlobSize = reader.ReadInt32();
                            int userPolicyBlobSize = reader.ReadInt32();
                            // A size of zero or less skips that file's write and leaves it empty.
                            if (machinePolicyBlobSize > 0)
                            {
                                MachineFileStream.Write(reader.ReadBytes(machinePolicyBlobSize), 0, machinePolicyBlobSize);
                            }

                            if (userPolicyBlobSize > 0)
                            {
                                UserFileStream.Write(reader.ReadBytes(userPolicyBlobSize), 0, userPolicyBlobSize);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DorraZo.Log.TraceMsg(
                "Error while saving machine settings file {0} and user settings file {1}. Error {2}", machinePolicyFilePath,
                    userPolicyFilePath, ex);
            }
        }
    }
}
