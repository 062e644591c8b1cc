/*
 * Keeps the service's live configuration as a schema-checked XML document, answers typed reads
 * from it, and pushes selected values into group-policy setting accessors as local defaults.
 * Initialize must run first: it builds the validating reader settings and loads the embedded
 * default, with an optional on-disk file merged on top. Readers share a ReaderWriterLock. Every
 * replacement goes through SetConfig under the writer lock and is dropped if a newer sequence
 * number was issued in the meantime. MapConfiguration builds a table of FullArmorPushEntry rows
 * once, then runs each row's delegate, which reads values back through GetValue or the registry
 * and calls PolicyWriter.SetSettingLocalDefault.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Schema;
using Obrotro.Ica;
using Obrotro.ICA;

using Obrotro.Portica.EventLogger;
using Obrotro.Portica.UnmanagedUtils;
using Obrotro.Portica.Properties;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Xml;
using Microsoft.Win32;


namespace Obrotro.Portica.Configuration
{

    /// <summary>
    /// Sole owner of the current document, its navigator and its namespace manager. All getters
    /// resolve names against whatever SetConfig installed last, so they depend on Initialize having
    /// loaded a document before any read or update arrives.
    /// </summary>
    internal class ConfigurationManager
    {
        /// <summary>
        /// File name appended to the directory chosen in the constructor. The result is the path
        /// probed for the on-disk override of the embedded default configuration.
        /// </summary>
        private const string DefaultConfigFileName       = "PorticaConfig.xml";
        /// <summary>
        /// Name passed to SkipTypeValidatingReader in Update, together with the config namespace.
        /// How that reader treats elements of this type is defined by that class.
        /// </summary>
        private const string ExtensionTypeName           = "ExtensionType";
        /// <summary>
        /// Manifest resource names read through GetStreamFromResource. If a resource is not
        /// embedded, the stream comes back null and the later XmlReader.Create call fails with
        /// ArgumentNullException, which callers report as an internal or default-config error.
        /// </summary>
        private const string DefaultXmlResourceName      = "Obrotro.Portica.Xml.PorticaConfig.xml";
        private const string SchemaResourceName          = "Obrotro.Portica.Xml.Portica.xsd";
        private const string GroupPolicyRegistry         = "SOFTWARE\\Obrotro\\GroupPolicy";
        private const string GroupPolicyDefaultsRegistry = "Defaults";
        /// <summary>
        /// Target namespace of the config schema. It keys the schema in m_xrs, is bound to
        /// PorticaPrefix for every Find query, and is passed to CreateXml whenever a merged
        /// document is serialized.
        /// </summary>
        public const string PorticaNamespace             = "Portica.xsd";
        /// <summary>
        /// Prefix that Find places before every path step. SetConfig binds it to PorticaNamespace
        /// in the namespace manager of each newly installed document.
        /// </summary>
        public const string PorticaPrefix                = "pica";
        /// <summary>
        /// Root element name given to ConfigurationDocument.CreateXml when merged content is turned
        /// back into text for validation.
        /// </summary>
        public const string PorticaRoot                  = "Config";

        /// <summary>
        /// Full path of the optional override file. It is fixed at construction, so a later
        /// registry change to the path only affects a new instance.
        /// </summary>
        private readonly string m_defaultConfigPath;
        /// <summary>
        /// Live document plus the navigator and namespace manager built from it. SetConfig replaces
        /// all three together under the writer lock. Readers use them only while holding the reader
        /// lock.
        /// </summary>
        private XmlDocument m_xml;
        private XPathNavigator m_xpath;
        private XmlNamespaceManager m_manager;
        /// <summary>
        /// Schema-validating settings built by Initialize. LoadXmlStream and ValidateConfig read
        /// them, so neither gives schema checking until Initialize has run.
        /// </summary>
        private XmlReaderSettings m_xrs;
        /// <summary>
        /// Non-validating settings that drop comments and whitespace and close the input stream.
        /// They are used for raw parsing wherever validation happens later or is not wanted.
        /// </summary>
        private XmlReaderSettings m_basicXrs;
        /// <summary>
        /// Guards m_xml, m_xpath and m_manager. When LockTimeouts expire, acquisition throws
        /// ApplicationException. Callers turn that into a LockTimeout ConfigurationException or an
        /// Error status.
        /// </summary>
        private ReaderWriterLock m_rwLock;
        /// <summary>
        /// Maps a shell module element name to its "dll,event" string across MapPicaShellModules
        /// calls. It is created on first use and never cleared. An entry is only ever replaced by a
        /// later module of the same name.
        /// </summary>
        private Dictionary<string, string> m_ShellModuleParams;
        /// <summary>
        /// Destination of the warning and error events written when configuration or the embedded
        /// default is rejected.
        /// </summary>
        private Win32EventLogger m_eventLogger;
        /// <summary>
        /// Counter used to order updates optimistically. Each load or update takes the next value
        /// with Interlocked.Increment. SetConfig accepts a document only while that value is still
        /// the newest one issued.
        /// </summary>
        private int m_sequence;
        /// <summary>
        /// Log path read from the on-disk override during Initialize. It stays null if the file has
        /// no non-empty value there.
        /// </summary>
        private string m_logFilePath;
        /// <summary>
        /// UID of the network default printer, decoded by MapDefaultPrinterValues and matched by
        /// MapSessionPrintersValue. It is reset to null at the start of every default-printer
        /// mapping.
        /// </summary>
        private long? m_defaultPrinterUID = null;
        /// <summary>
        /// Levels read from the on-disk override during Initialize. -1 means the file did not
        /// supply a value that int.Parse accepts.
        /// </summary>
        private int m_traceLevel = -1;
        private int m_cdfLevel = -1;
        private int m_logFileLevel = -1;

        /// <summary>
        /// Sets up locking, the event logger and the plain reader settings, and decides where the
        /// on-disk override lives. No configuration is loaded here; that is left to Initialize.
        /// </summary>
        public ConfigurationManager()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

            m_rwLock = new ReaderWriterLock();
            // Sequence numbering starts at zero, so the first load performed by Initialize takes
            // number 1.
            m_sequence = 0;
            m_eventLogger = new Win32EventLogger("Obrotro ICA Service");

            // Document conformance with no validation: these settings only enforce
            // well-formedness. CloseInput makes every reader built from them close the stream it
            // was handed.
            m_basicXrs = new XmlReaderSettings();
            m_basicXrs.IgnoreComments = true;
            m_basicXrs.IgnoreWhitespace = true;
            m_basicXrs.CloseInput = true;
            m_basicXrs.ConformanceLevel = ConformanceLevel.Document;
            m_basicXrs.ValidationType = ValidationType.None;

            // the config path may be overridden in the registry, otherwise it sits beside the assembly
            string configPath = null;
            // A non-empty PorticaConfigPath value replaces the default directory. It is
            // concatenated with the file name as-is, so it needs a trailing separator for the
            // joined path to name a file inside that directory.
            RegistryKey porticaKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Obrotro\\Portica");
            if (porticaKey != null)
            {
                string registryPath = (string)porticaKey.GetValue("PorticaConfigPath");
                if (registryPath != null && registryPath.Length > 0)
                {
                    configPath = registryPath;
                }
            }

            if (configPath == null)
            {
                Assembly thisAssembly = Assembly.GetAssembly(typeof(ConfigurationManager));
                // Keeps the module's full path up to where its file name begins, which leaves the
                // containing directory with its trailing separator. For a module at <dir>\name.dll
                // this yields <dir>\, and the Xml subfolder is appended to that.
                string assemblyFolder = thisAssembly.ManifestModule.FullyQualifiedName.Substring(0, thisAssembly.ManifestModule.FullyQualifiedName.IndexOf(thisAssembly.ManifestModule.Name));
                configPath = assemblyFolder + "Xml\\";
            }

            m_defaultConfigPath = configPath + DefaultConfigFileName;

            trace.Log("Ready to call BuildMappingTable");
            // The mapping table starts unbuilt. MapConfiguration builds it on its first call and
            // sets this flag.
            m_mappingTableCreated = false;
            trace.Log("After call to BuildMappingTable");
            trace.Exit();
        }

        /// <summary>
        /// The four On-disk properties expose values captured from the override file by
        /// RestoreDefaultIcaConfig during Initialize only. They stay -1 or null when the file
        /// lacked them or held non-numeric text.
        /// </summary>
        public int OnDiskTraceLevel
        {
            get { return m_traceLevel; }
        }

        public int OnDiskCdfLevel
        {
            get { return m_cdfLevel; }
        }

        public int OnDiskLogFileLevel
        {
            get { return m_logFileLevel; }
        }

        public string OnDiskLogFilePath
        {
            get { return m_logFilePath; }
        }

        /// <summary>
        /// Must be called before any getter, update or mapping. It compiles the embedded schema
        /// into m_xrs, then loads the embedded default plus any on-disk override. It returns false
        /// instead of throwing when the schema or default cannot be loaded. Each such failure also
        /// produces an error event: ConfigurationException was already logged inside
        /// RestoreDefaultIcaConfig, and the other two cases are logged here.
        /// </summary>
        public bool Initialize()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool result = false;

            try
            {
                // A fresh settings object is built on each call, so calling Initialize again
                // recompiles the schema from the embedded resource.
                m_xrs = new XmlReaderSettings();
                // A missing schema resource makes GetSchema return null, and XmlReader.Create then
                // throws ArgumentNullException. A malformed schema surfaces as XmlSchemaException.
                // Both are caught below.
                m_xrs.Schemas.Add(PorticaNamespace, XmlReader.Create(GetSchema()));
                m_xrs.ValidationType = ValidationType.Schema;
                m_xrs.IgnoreWhitespace = true;
                m_xrs.CloseInput = true;

                // Passing true makes the restore also capture the on-disk trace and log settings.
                // This is the only call site that does so.
                RestoreDefaultIcaConfig(true);
                result = true;
            }
            catch (ConfigurationException e)
            {
                // RestoreDefaultIcaConfig writes the error event before rethrowing, so only the
                // trace records this case here.
                trace.Except(e);
            }
            catch (XmlSchemaException e)
            {
                trace.Except(e);
                WriteEventDefaultCfgError(e.Message);
            }
            catch (ArgumentNullException e)
            {
                trace.Except(e);
                WriteEventDefaultCfgError(e.Message);
            }

            trace.Exit();
            return result;
        }

        /// <summary>
        /// Returns null rather than throwing when the resource cannot be opened.
        /// GetManifestResourceStream itself returns null for a name that is not embedded. Callers
        /// hand the result straight to XmlReader.Create, which then throws ArgumentNullException.
        /// </summary>
        private static Stream GetStreamFromResource(string resourceName)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);
            Stream resourceStream = null;

            try
            {
                Assembly thisAssembly = Assembly.GetExecutingAssembly();
                resourceStream = thisAssembly.GetManifestResourceStream(resourceName);
            }
            catch (ArgumentNullException e)
            {
                trace.Except(e);
            }
            catch (ArgumentException e)
            {
                trace.Except(e);
            }
            catch (FileLoadException e)
            {
                trace.Except(e);
            }
            catch (FileNotFoundException e)
            {
                trace.Except(e);
            }
            catch (BadImageFormatException e)
            {
                trace.Except(e);
            }

            trace.Exit("Stream set={0}", resourceStream != null);
            return resourceStream;
        }

        /// <summary>
        /// Opens a new stream over the embedded default on every call. The reader settings used by
        /// each caller close it once parsing ends.
        /// </summary>
        private Stream GetDefaultConfig()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);
            Stream configStream = GetStreamFromResource(DefaultXmlResourceName);
            trace.Exit();
            return configStream;
        }

        /// <summary>
        /// Opens a new stream over the embedded schema on every call. Initialize and every Update
        /// compile the schema again from such a stream.
        /// </summary>
        private Stream GetSchema()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);
            Stream schemaStream = GetStreamFromResource(SchemaResourceName);
            trace.Exit();
            return schemaStream;
        }

        /// <summary>
        /// Returns the schema text reserialized by a non-validating parse, without comments or
        /// insignificant whitespace.
        /// </summary>
        public string GetConfigSchema()
        {
            return GetXmlStreamAsString(GetSchema());
        }

        /// <summary>
        /// Builds the effective default without touching the live document. The embedded default is
        /// loaded into a ConfigurationDocument, the on-disk file is loaded into that same instance,
        /// and the result is serialized and schema-checked. If that combination fails validation,
        /// the unmodified embedded text is validated and returned instead. If even that fails, the
        /// ConfigurationException reaches the caller.
        /// </summary>
        public string GetDefaultConfiguration()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // The embedded default is parsed here without a schema. ValidateConfig below applies
            // the schema to the serialized result.
            XmlDocument defaultDoc = ConvertStreamToDoc(GetDefaultConfig());
            ConfigurationDocument configDoc = new ConfigurationDocument();
            configDoc.LoadDocument(defaultDoc);

            string configXml;
            // On success, the override has been loaded into configDoc, which already holds the
            // embedded default, so CreateXml serializes the two together.
            if (GetOnDiskDefaultOverride(ref configDoc))
            {
                configXml = configDoc.CreateXml(PorticaRoot, PorticaNamespace);
                try
                {
                    ValidateConfig(configXml);
                }
                catch (ConfigurationException e)
                {
                    trace.Log("The merged internal and on-disk config was invalid: {0}, {1}", e.Reason, e.Message);
                    // The fallback uses the raw embedded document's text, not configDoc, because
                    // configDoc now holds the rejected combination.
                    configXml = defaultDoc.OuterXml;
                    ValidateConfig(configXml);
                }
            }
            else
            {
                trace.Log("No on-disk override to the default config is available.");
                configXml = configDoc.CreateXml(PorticaRoot, PorticaNamespace);
                ValidateConfig(configXml);
            }

            trace.Exit();
            return configXml;
        }

        /// <summary>
        /// Returns a text snapshot of the live document, read under the reader lock. The finally
        /// block releases the lock after OuterXml has been computed for the return value.
        /// </summary>
        public string GetCurrentConfiguration()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                m_rwLock.AcquireReaderLock(LockTimeouts.Read);
                return m_xml.OuterXml;
            }
            catch (ApplicationException)
            {
                // AcquireReaderLock signals a timeout with ApplicationException. It is converted
                // here so callers see the LockTimeout reason.
                throw new ConfigurationException(ConfigurationException.ReasonEnum.LockTimeout, Resources.ConfigMgr_ReadLockTimeout);
            }
            finally
            {
                m_rwLock.ReleaseLock();
                trace.Exit();
            }
        }

        /// <summary>
        /// Parses the stream without validation and reserializes it. The reader closes the stream
        /// when disposed because of CloseInput. A null stream from a missing resource and malformed
        /// XML both become InternalError.
        /// </summary>
        private string GetXmlStreamAsString(Stream xmlStream)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

            try
            {
                using (XmlReader reader = XmlReader.Create(xmlStream, m_basicXrs))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(reader);
                    return doc.OuterXml;
                }
            }
            catch (ArgumentNullException e)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, e.Message);
            }
            catch (XmlException e)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, e.Message);
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Public reset to the embedded default plus any on-disk override. Unlike the call from
        /// Initialize, it leaves the On-disk properties as they were.
        /// </summary>
        public void RestoreDefaultIcaConfig()
        {
            RestoreDefaultIcaConfig(false);
        }

        /// <summary>
        /// Replaces the live document in two steps. First the embedded default is parsed with the
        /// schema and installed through LoadXmlStream. Then the on-disk override, if readable, is
        /// merged on top through Update. A bad embedded default is logged and rethrown. A bad
        /// override is only traced, leaving the plain default in force.
        /// </summary>
        private void RestoreDefaultIcaConfig(bool calledByInitialize)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                // Failure here writes the error event and rethrows, so Initialize and public
                // callers receive the original ConfigurationException.
                LoadXmlStream(GetDefaultConfig());
            }
            catch (ConfigurationException e)
            {
                WriteEventDefaultCfgError(e.Message);
                throw;
            }

            ConfigurationDocument onDiskDoc = new ConfigurationDocument();
            // The override file is parsed here without a schema. Update revalidates the merged
            // result and rejects it as a whole if the schema check fails.
            if (GetOnDiskDefaultOverride(ref onDiskDoc))
            {
                try
                {
                    // Update writes an invalid-config warning event before throwing. The exception
                    // is then swallowed here, so the embedded default installed just above stays
                    // live.
                    Update(onDiskDoc);
                }
                catch (ConfigurationException e)
                {
                    trace.Log("The on-disk config was invalid and has been ignored: {0}, {1}", e.Reason, e.Message);
                }

                // The trace and log settings are read from the override document itself, not from
                // the merged live document, and only during Initialize.
                if (calledByInitialize)
                {
                    string onDiskValue = onDiskDoc.GetValue("/Portica/FunctionTrace/LogLevel");
                    if (!String.IsNullOrEmpty(onDiskValue))
                    {
                        try
                        {
                            // Text that int.Parse rejects, such as non-numeric or out-of-range
                            // values, is ignored, and the field keeps its previous value (-1 on
                            // first run). The two levels below follow the same rule.
                            m_traceLevel = int.Parse(onDiskValue);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    onDiskValue = onDiskDoc.GetValue("/Portica/CdfTrace/LogLevel");
                    if (!String.IsNullOrEmpty(onDiskValue))
                    {
                        try
                        {
                            m_cdfLevel = int.Parse(onDiskValue);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    onDiskValue = onDiskDoc.GetValue("/Portica/LogFile/LogLevel");
                    if (!String.IsNullOrEmpty(onDiskValue))
                    {
                        try
                        {
                            m_logFileLevel = int.Parse(onDiskValue);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // The log path is taken as any non-empty string, with no check that the
                    // location exists.
                    onDiskValue = onDiskDoc.GetValue("/Portica/LogFile/LogPath");
                    if (!String.IsNullOrEmpty(onDiskValue))
                    {
                        m_logFilePath = onDiskValue;
                    }
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// Entry point for updates supplied as XML text. The text is only checked for
        /// well-formedness here; the overload below validates the merged result against the schema.
        /// Null or empty input and malformed XML each write a warning event and throw with reason
        /// XmlNotWellFormed.
        /// </summary>
        public void Update(string updateXml)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full, "UpdateXml:{0}", updateXml);

            if (String.IsNullOrEmpty(updateXml))
            {
                WriteEventInvalidConfig(Resources.ConfigMgr_NullOrEmptyUpdate);
                throw new ConfigurationException(ConfigurationException.ReasonEnum.XmlNotWellFormed, Resources.ConfigMgr_NullOrEmptyUpdate);
            }

            XmlDocument updateDoc = new XmlDocument();
            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.ValidationType = ValidationType.None;
                settings.IgnoreWhitespace = true;
                settings.CloseInput = true;

                // No schema is applied at this stage. The update only has to be well-formed XML
                // here, because validation is applied after it has been merged with the current
                // document.
                XmlReader reader = XmlReader.Create(new StringReader(updateXml), settings);
                updateDoc.Load(reader);
                reader.Close();
            }
            catch (XmlException e)
            {
                WriteEventInvalidConfig(e.Message);
                throw new ConfigurationException(ConfigurationException.ReasonEnum.XmlNotWellFormed, e.Message);
            }
            catch (NullReferenceException e)
            {
                WriteEventInvalidConfig(e.Message);
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, String.Format("{0} {1}", Resources.ConfigMgr_InternalError, e.Message));
            }
            catch (ArgumentException e)
            {
                WriteEventInvalidConfig(e.Message);
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, String.Format("{0} {1}", Resources.ConfigMgr_InternalError, e.Message));
            }

            // The parsed update is wrapped in a ConfigurationDocument so the overload can merge it
            // into a copy of the current document.
            ConfigurationDocument update = new ConfigurationDocument();
            update.LoadDocument(updateDoc);
            Update(update);

            trace.Exit();
        }

        /// <summary>
        /// Merges an update into a copy of the current document and installs the result. The copy
        /// and a sequence number are taken under the reader lock. Merge, serialization and
        /// validation run without any lock. SetConfig then takes the writer lock and rejects the
        /// result if another load or update took a later number meanwhile. Each failure writes a
        /// warning event and surfaces as ConfigurationException.
        /// </summary>
        public void Update(ConfigurationDocument update)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            ConfigurationDocument currentDoc = new ConfigurationDocument();
            int sequence = 0;

            try
            {
                m_rwLock.AcquireReaderLock(LockTimeouts.Read);
                // Example: two updates start while m_sequence is 4, so A gets 5 and B gets 6. When
                // A reaches SetConfig, whether before or after B, the newest issued number is 6,
                // so A is rejected as out of sequence. B is installed unless something newer has
                // started by then.
                sequence = Interlocked.Increment(ref m_sequence);
                currentDoc.LoadDocument(m_xml);
            }
            catch (ApplicationException)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.LockTimeout, Resources.ConfigMgr_ReadLockTimeout);
            }
            finally
            {
                m_rwLock.ReleaseLock();
            }

            // Merge rules belong to ConfigurationDocument. The merged tree is serialized with the
            // Config root and schema namespace so it can be reparsed and checked from text.
            currentDoc.Merge(update);
            string mergedXml = currentDoc.CreateXml(PorticaRoot, PorticaNamespace);

            try
            {
                // The reader is given the compiled schema, and the schema failures it raises are
                // caught below. The document loaded here becomes the one whose nodes GetNodeType
                // later classifies through XmlType.
                SkipTypeValidatingReader reader = new SkipTypeValidatingReader(new StringReader(mergedXml), ExtensionTypeName, PorticaNamespace, XmlReader.Create(GetSchema()));
                XmlDocument mergedDoc = new XmlDocument();
                mergedDoc.Load(reader);
                SetConfig(sequence, mergedDoc);
            }
            catch (ConfigurationException e)
            {
                // Errors raised by SetConfig itself, such as lock timeout or an out-of-sequence
                // rejection, are logged and rethrown unchanged.
                WriteEventInvalidConfig(e.Message);
                throw;
            }
            catch (SecurityException e)
            {
                WriteEventInvalidConfig(e.Message);
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, e.Message);
            }
            catch (XmlSchemaValidationException e)
            {
                WriteEventInvalidConfig(e.Message);
                throw new ConfigurationException(ConfigurationException.ReasonEnum.SchemaValidationFailed, e.Message);
            }
            catch (XmlSchemaException)
            {
                WriteEventInvalidConfig(Resources.ConfigMgr_SchemaIsCorrupt);
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, Resources.ConfigMgr_SchemaIsCorrupt);
            }
            catch (ArgumentNullException e)
            {
                WriteEventInvalidConfig(e.Message);
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, String.Format("{0} {1}", Resources.ConfigMgr_InternalError, e.Message));
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// General getter used by the mapping methods. It returns the value as an object together
        /// with its detected type. Booleans and numbers come back as strings ("True"/"False",
        /// decimal digits), policy states as the enum member name, binary values as the node text,
        /// and multi-strings as a string[]. A missing name gives ValueNotFound with value "" and
        /// type PVT_STRING. A lock timeout is only traced and returns Error.
        /// </summary>
        public Status GetValue(string name, out object value, out ValueType callerValueType)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);
            Status status = Status.Error;
            callerValueType = ValueType.PVT_STRING;
            value = "";

            try
            {
                m_rwLock.AcquireReaderLock(LockTimeouts.Read);
                // Lookup and conversion both happen while the reader lock is held, so the node
                // cannot belong to a document that SetConfig swaps out mid-read.
                XPathNavigator node = Find(name);
                if (node == null)
                {
                    status = Status.ValueNotFound;
                }
                else
                {
                    status = Status.Success;
                    callerValueType = GetNodeType(node);
                    trace.Log("CallerValueType = {0}", callerValueType.ToString());

                    switch (callerValueType)
                    {
                        // Binary values are returned as the element's text (the base64 form of the
                        // schema type), not decoded. MapDefaultPrinterValues and
                        // MapSessionPrintersValue decode it themselves.
                        case ValueType.PVT_BINARY:
                        {
                            string binaryValue = "";
                            GetNodeValue<string>(node, ref binaryValue);
                            value = binaryValue;
                            trace.Log("binary value returned {0}", value);
                            break;
                        }
                        case ValueType.PVT_BOOLEAN:
                        {
                            bool boolValue = false;
                            // bool.ToString yields "True" or "False". That is why the mappers
                            // either lowercase it or compare it against Boolean.TrueString.
                            GetNodeValue<bool>(node, ref boolValue);
                            value = boolValue.ToString();
                            break;
                        }
                        case ValueType.PVT_MULTISTRING:
                        {
                            // Each child element named value in the config namespace is one entry;
                            // other children are ignored. Zero such children give an empty array.
                            XPathNodeIterator children = node.SelectChildren("value", PorticaNamespace);
                            string[] values = new string[children.Count];
                            int index = 0;
                            foreach (XPathNavigator child in children)
                            {
                                values[index++] = child.Value;
                            }
                            value = values;
                            break;
                        }
                        case ValueType.PVT_NUMBER:
                        {
                            uint numberValue = 0;
                            // If the node text cannot be read as a uint, value stays the "" set at
                            // the top while status remains Success.
                            if (GetNodeValue<uint>(node, ref numberValue))
                            {
                                value = numberValue.ToString();
                            }
                            break;
                        }
                        case ValueType.PVT_POLICY:
                        {
                            // The text is lowercased before Enum.Parse, which is case-sensitive in
                            // this form, so "Enabled" matches the member enabled. Text that names
                            // no member gives InvalidState, and value stays "".
                            string stateName = node.Value.ToLower();
                            try
                            {
                                PolicyState state = (PolicyState)Enum.Parse(typeof(PolicyState), stateName);
                                value = state.ToString();
                            }
                            catch (ArgumentException e)
                            {
                                trace.Except(e);
                                status = Status.InvalidState;
                            }
                            break;
                        }
                        case ValueType.PVT_STRING:
                        {
                            value = node.Value;
                            break;
                        }
                        case ValueType.PVT_ERROR:
                        {
                            status = Status.IncorrectType;
                            break;
                        }
                        default:
                        {
                            status = Status.IncorrectType;
                            break;
                        }
                    }
                }
            }
            catch (ApplicationException e)
            {
                trace.Except(e);
            }
            finally
            {
                m_rwLock.ReleaseLock();
                // For multi-strings the trace joins entries with the two characters backslash and
                // zero, not an actual NUL character.
                if (callerValueType == ValueType.PVT_MULTISTRING)
                {
                    trace.Exit("Name:{0} Multistring value (separated by '\\0'):{1}", name, String.Join("\\0", (string[])value));
                }
                else
                {
                    trace.Exit("Name:{0} value:{1}", name, value);
                }
            }

            return status;
        }

        /// <summary>
        /// Writes the node's ValueType, as its underlying number, through the ref parameter. type
        /// is left untouched on ValueNotFound, InvalidType and Error.
        /// </summary>
        public Status GetValueType(string name, ref uint type)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

            try
            {
                m_rwLock.AcquireReaderLock(LockTimeouts.Read);
                XPathNavigator node = Find(name);
                if (node == null)
                {
                    return Status.ValueNotFound;
                }

                ValueType nodeType = GetNodeType(node);
                if (nodeType == ValueType.PVT_ERROR)
                {
                    return Status.InvalidType;
                }

                type = (uint)nodeType;
                return Status.Success;
            }
            catch (ApplicationException e)
            {
                trace.Except(e);
            }
            finally
            {
                m_rwLock.ReleaseLock();
                trace.Exit("Name:{0} Type:{1}", name, type);
            }

            return Status.Error;
        }

        /// <summary>
        /// Reports how many bytes a caller needs to hold the value: 4 for boolean, number and
        /// policy state; the UTF-16 length including terminators for strings and multi-strings; and
        /// the decoded byte count for binary.
        /// </summary>
        public Status GetValueSize(string name, ref uint size)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

            try
            {
                m_rwLock.AcquireReaderLock(LockTimeouts.Read);
                XPathNavigator node = Find(name);
                if (node == null)
                {
                    return Status.ValueNotFound;
                }

                switch (GetNodeType(node))
                {
                    case ValueType.PVT_BOOLEAN:
                    case ValueType.PVT_NUMBER:
                    case ValueType.PVT_POLICY:
                    {
                        size = 4;
                        break;
                    }
                    // Example: "abc" needs (3 + 1) * 2 = 8 bytes.
                    case ValueType.PVT_STRING:
                    {
                        // unicode characters plus terminator
                        size = (uint)((node.Value.Length + 1) * 2);
                        break;
                    }
                    // Each entry counts its characters plus one NUL, one more NUL ends the list,
                    // and the total is doubled for UTF-16. For entries "ab" and "c": (2+1) + (1+1)
                    // = 5, then (5+1) * 2 = 12 bytes. That is one character more than
                    // GetMultiStringValue returns, since its string has no final extra NUL.
                    case ValueType.PVT_MULTISTRING:
                    {
                        size = 0;
                        XPathNodeIterator children = node.SelectChildren("value", PorticaNamespace);
                        foreach (XPathNavigator child in children)
                        {
                            size = size + (uint)(child.Value.Length + 1);
                        }
                        size = (size + 1) * 2;
                        break;
                    }
                    case ValueType.PVT_BINARY:
                    {
                        // A schema base64Binary node has a byte[] typed value, so the size is the
                        // decoded length, not the length of the text.
                        byte[] binaryValue = (byte[])node.TypedValue;
                        size = (uint)binaryValue.Length;
                        break;
                    }
                    default:
                    {
                        return Status.InvalidType;
                    }
                }

                return Status.Success;
            }
            catch (ApplicationException e)
            {
                trace.Except(e);
            }
            finally
            {
                m_rwLock.ReleaseLock();
                trace.Exit("Name:{0} size:{1}", name, size);
            }

            return Status.Error;
        }

        /// <summary>
        /// The typed getters share one pattern: ValueNotFound for a missing name, IncorrectType
        /// when the schema type differs, InvalidValue when the text does not convert, and Error
        /// only after a lock timeout. The ref argument is written only when Success is returned,
        /// because GetNodeValue assigns only on a successful conversion.
        /// </summary>
        public Status GetBoolValue(string name, ref bool value)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

            try
            {
                m_rwLock.AcquireReaderLock(LockTimeouts.Read);
                XPathNavigator node = Find(name);
                if (node == null)
                {
                    return Status.ValueNotFound;
                }

                if (GetNodeType(node) == ValueType.PVT_BOOLEAN)
                {
                    if (GetNodeValue<bool>(node, ref value))
                    {
                        return Status.Success;
                    }
                    return Status.InvalidValue;
                }

                return Status.IncorrectType;
            }
            catch (ApplicationException e)
            {
                trace.Except(e);
            }
            finally
            {
                m_rwLock.ReleaseLock();
                trace.Exit("Name:{0} Value{1}", name, value);
            }

            return Status.Error;
        }

        /// <summary>
        /// Converts into a local first, so value is left untouched when the text is not a valid
        /// uint, such as a negative or over-range number.
        /// </summary>
        public Status GetNumberValue(string name, ref uint value)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

            try
            {
                m_rwLock.AcquireReaderLock(LockTimeouts.Read);
                XPathNavigator node = Find(name);
                if (node == null)
                {
                    return Status.ValueNotFound;
                }

                if (GetNodeType(node) == ValueType.PVT_NUMBER)
                {
                    uint numberValue = 0;
                    if (GetNodeValue<uint>(node, ref numberValue))
                    {
                        value = numberValue;
                        return Status.Success;
                    }
                    return Status.InvalidValue;
                }

                return Status.IncorrectType;
            }
            catch (ApplicationException e)
            {
                trace.Except(e);
            }
            finally
            {
                m_rwLock.ReleaseLock();
                trace.Exit("Name:{0} value:{1}", name, value);
            }

            return Status.Error;
        }

        /// <summary>
        /// Only nodes whose schema type code is plain string qualify. Named types such as
        /// policystate or multistring are reported as IncorrectType even though their text is
        /// readable as a string.
        /// </summary>
        public Status GetStringValue(string name, ref string value)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

            try
            {
                m_rwLock.AcquireReaderLock(LockTimeouts.Read);
                XPathNavigator node = Find(name);
                if (node == null)
                {
                    return Status.ValueNotFound;
                }

                if (GetNodeType(node) == ValueType.PVT_STRING)
                {
                    value = node.Value;
                    return Status.Success;
                }

                return Status.IncorrectType;
            }
            catch (ApplicationException e)
            {
                trace.Except(e);
            }
            finally
            {
                m_rwLock.ReleaseLock();
                trace.Exit("Name:{0} value:{1}", name, value);
            }

            return Status.Error;
        }

        /// <summary>
        /// Appends each entry followed by one NUL: entries "a" and "bc" give "a\0bc\0". No extra
        /// NUL ends the list, and a node with no value children yields an empty string with
        /// Success.
        /// </summary>
        public Status GetMultiStringValue(string name, ref string value)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

            try
            {
                m_rwLock.AcquireReaderLock(LockTimeouts.Read);
                XPathNavigator node = Find(name);
                if (node == null)
                {
                    return Status.ValueNotFound;
                }

                if (GetNodeType(node) == ValueType.PVT_MULTISTRING)
                {
                    StringBuilder builder = new StringBuilder();
                    XPathNodeIterator children = node.SelectChildren("value", PorticaNamespace);
                    foreach (XPathNavigator child in children)
                    {
                        builder.Append(child.Value).Append("\0");
                    }
                    value = builder.ToString();
                    return Status.Success;
                }

                return Status.IncorrectType;
            }
            catch (ApplicationException e)
            {
                trace.Except(e);
            }
            finally
            {
                m_rwLock.ReleaseLock();
                trace.Exit("Name:{0} value:{1}", name, value);
            }

            return Status.Error;
        }

        /// <summary>
        /// Returns the decoded bytes from the node's typed value, unlike GetValue, which returns
        /// the base64 text.
        /// </summary>
        public Status GetBinaryValue(string name, ref byte[] value)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

            try
            {
                m_rwLock.AcquireReaderLock(LockTimeouts.Read);
                XPathNavigator node = Find(name);
                if (node == null)
                {
                    return Status.ValueNotFound;
                }

                if (GetNodeType(node) == ValueType.PVT_BINARY)
                {
                    value = (byte[])node.TypedValue;
                    return Status.Success;
                }

                return Status.IncorrectType;
            }
            catch (ApplicationException e)
            {
                trace.Except(e);
            }
            finally
            {
                m_rwLock.ReleaseLock();
                trace.Exit("Name:{0} value:{1}", name, value);
            }

            return Status.Error;
        }

        /// <summary>
        /// Sets state from the lowercased node text. Text naming no PolicyState member returns
        /// InvalidState and leaves state unchanged.
        /// </summary>
        public Status GetPolicyState(string name, ref PolicyState state)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

            try
            {
                m_rwLock.AcquireReaderLock(LockTimeouts.Read);
                XPathNavigator node = Find(name);
                if (node == null)
                {
                    return Status.ValueNotFound;
                }

                if (GetNodeType(node) == ValueType.PVT_POLICY)
                {
                    string stateName = node.Value.ToLower();
                    try
                    {
                        state = (PolicyState)Enum.Parse(typeof(PolicyState), stateName);
                    }
                    catch (ArgumentException e)
                    {
                        trace.Except(e);
                        return Status.InvalidState;
                    }
                    return Status.Success;
                }

                return Status.IncorrectType;
            }
            catch (ApplicationException e)
            {
                trace.Except(e);
            }
            finally
            {
                m_rwLock.ReleaseLock();
                trace.Exit("Name:{0} state:{1}", name, state);
            }

            return Status.Error;
        }

        /// <summary>
        /// Answers a single dynamic name, DynamicTimeSinceLastUserInputMsec, from the live session
        /// rather than from the configuration, so no config lock is taken. Any other name gives
        /// ValueNotFound with value 0. A failed session query gives Error with whatever the session
        /// call left in value.
        /// </summary>
        public Status GetDynamicNumber64Value(string name, out ulong value)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);
            value = 0;

            try
            {
                if (ConfigSession.DynamicTimeSinceLastUserInputMsec == name)
                {
                    trace.Log(FunctionTraceLevel.Full, "Query for '{0}'.", name);

                    // The item from the singleton container is disposed by the using block on
                    // every path out, including the early Error return.
                    using (LockedItem<IcaSession> session = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                    {
                        if (!session.Item.GetElapsedInputTimeInMilliSeconds(out value))
                        {
                            trace.Log(FunctionTraceLevel.Summary, "GetElapsedInputTimeInMilliSeconds failed.");
                            return Status.Error;
                        }
                        trace.Log(FunctionTraceLevel.Full, "Query for '{0}' success. Value: {1}", name, value);
                    }
                    return Status.Success;
                }

                return Status.ValueNotFound;
            }
            catch (ApplicationException e)
            {
                trace.Except(e);
            }
            finally
            {
                trace.Exit("Name:{0} value:{1}", name, value);
            }

            return Status.Error;
        }

        /// <summary>
        /// Lists the element children of a node by name, each followed by a NUL. Name includes any
        /// prefix the element carries. A node with no element children yields an empty string with
        /// Success.
        /// </summary>
        public Status GetChildNames(string name, ref string childNames)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

            try
            {
                m_rwLock.AcquireReaderLock(LockTimeouts.Read);
                XPathNavigator node = Find(name);
                if (node == null)
                {
                    return Status.ValueNotFound;
                }

                StringBuilder builder = new StringBuilder();
                XPathNodeIterator children = node.SelectChildren(XPathNodeType.Element);
                foreach (XPathNavigator child in children)
                {
                    builder.Append(child.Name).Append("\0");
                }
                childNames = builder.ToString();
                return Status.Success;
            }
            catch (ApplicationException e)
            {
                trace.Except(e);
            }
            finally
            {
                m_rwLock.ReleaseLock();
                trace.Exit("Name:{0} childNames{1}", name, childNames);
            }

            return Status.Error;
        }

        /// <summary>
        /// Turns a slash-separated name into an absolute XPath query with every step prefixed,
        /// evaluated from the root of the current document. The caller must hold the reader lock.
        /// XPath and argument errors are traced and returned as null, so callers report them as
        /// ValueNotFound.
        /// </summary>
        private XPathNavigator Find(string query)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);
            XPathNavigator result = null;

            try
            {
                // qualify every path element with the config namespace prefix
                string prefix = "/pica:";
                // A leading slash is dropped, so "/v2/x" and "v2/x" give the same query. Example:
                // "System/WdConfig/Farm" becomes "/pica:System/pica:WdConfig/pica:Farm", with pica
                // resolved through m_manager.
                if (query[0] == '/')
                {
                    query = query.Substring(1);
                }
                string[] pathElements = query.Split('/');
                string qualifiedQuery = "/" + prefix + String.Join(prefix, pathElements);
                result = m_xpath.SelectSingleNode(qualifiedQuery, m_manager);
            }
            catch (XPathException e)
            {
                trace.Except(e);
                trace.Log("query:{0}", query);
            }
            catch (ArgumentException e)
            {
                trace.Except(e);
                trace.Log("query:{0}", query);
            }

            trace.Exit();
            return result;
        }

        /// <summary>
        /// Classifies a node by the schema type attached when its document was loaded through a
        /// validating reader. The named types multistring and policystate are matched first,
        /// ignoring case, because a derived simple type reports its base's TypeCode and could
        /// otherwise fall into a built-in case. Any type code not listed becomes PVT_ERROR.
        /// </summary>
        private ValueType GetNodeType(XPathNavigator xpath)
        {
            string typeName = xpath.XmlType.Name;
            if (typeName != null)
            {
                typeName = typeName.ToLower();
                if (typeName == "multistring")
                {
                    return ValueType.PVT_MULTISTRING;
                }
                if (typeName == "policystate")
                {
                    return ValueType.PVT_POLICY;
                }
            }

            switch (xpath.XmlType.TypeCode)
            {
                case XmlTypeCode.Boolean:
                    return ValueType.PVT_BOOLEAN;
                case XmlTypeCode.UnsignedInt:
                    return ValueType.PVT_NUMBER;
                case XmlTypeCode.String:
                    return ValueType.PVT_STRING;
                case XmlTypeCode.Base64Binary:
                    return ValueType.PVT_BINARY;
                default:
                    return ValueType.PVT_ERROR;
            }
        }

        /// <summary>
        /// Converts the node text with XPathNavigator.ValueAs. Format, cast and overflow failures
        /// are traced and return false with value unchanged, which is why callers pre-set a
        /// default. Other exception types propagate to the caller.
        /// </summary>
        private static bool GetNodeValue<T>(XPathNavigator xpn, ref T value)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

            try
            {
                value = (T)xpn.ValueAs(typeof(T));
                return true;
            }
            catch (FormatException e)
            {
                trace.Except(e);
            }
            catch (InvalidCastException e)
            {
                trace.Except(e);
            }
            catch (OverflowException e)
            {
                trace.Except(e);
            }

            trace.Log("value:{0} for type:{1}", xpn.Value, typeof(T).Name);
            return false;
        }

        /// <summary>
        /// Writes the current document to a file, indented by one space, while holding the reader
        /// lock so no replacement happens mid-write. It returns false on a lock timeout or a null
        /// file name. Other failures, such as I/O errors, propagate after the lock is released.
        /// </summary>
        private bool SaveXmlFile(string filename)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Short, "File:{0}", filename);

            try
            {
                m_rwLock.AcquireReaderLock(LockTimeouts.Read);

                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.IndentChars = " ";
                settings.CloseOutput = true;

                XmlWriter writer = XmlWriter.Create(filename, settings);
                m_xpath.WriteSubtree(writer);
                writer.Close();
                return true;
            }
            catch (ArgumentNullException e)
            {
                trace.Except(e);
            }
            catch (ApplicationException e)
            {
                trace.Except(e);
            }
            finally
            {
                m_rwLock.ReleaseLock();
                trace.Exit();
            }

            return false;
        }

        /// <summary>
        /// Parses a stream with the schema in m_xrs and installs the result. A new sequence number
        /// is taken just before SetConfig, so a default loaded here supersedes any update still in
        /// flight. Each parse failure is mapped to a ConfigurationException reason, and the reader
        /// closes the stream.
        /// </summary>
        private void LoadXmlStream(Stream xmlStream)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Short);

            try
            {
                XmlReader reader = XmlReader.Create(xmlStream, m_xrs);
                XmlDocument doc = new XmlDocument();
                doc.Load(reader);
                reader.Close();

                int sequence = Interlocked.Increment(ref m_sequence);
                SetConfig(sequence, doc);
                trace.Exit();
            }
            catch (ArgumentNullException e)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, String.Format("{0} {1}", Resources.ConfigMgr_InternalError, e.Message));
            }
            catch (XmlSchemaValidationException e)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.SchemaValidationFailed, e.Message);
            }
            catch (XmlSchemaException)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, Resources.ConfigMgr_SchemaIsCorrupt);
            }
            catch (XmlException e)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.XmlNotWellFormed, e.Message);
            }
        }

        /// <summary>
        /// Installs a parsed document as the live one under the writer lock, but only if no newer
        /// sequence number has been issued since the caller took its own. The navigator and
        /// namespace manager are rebuilt from the new document so Find resolves the pica prefix
        /// against its name table.
        /// </summary>
        private void SetConfig(int sequence, XmlDocument xmlDoc)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Short, "Sequence:{0}", sequence);

            try
            {
                // The following check uses Interlocked.Exchange, writing back the value it just
                // read, as an atomic read of the newest issued number. A mismatch means a later
                // load or update has already begun, so this one is refused.
                m_rwLock.AcquireWriterLock(LockTimeouts.Write);

                // a newer update has been started since this one, so this one is stale
                if (sequence != Interlocked.Exchange(ref m_sequence, m_sequence))
                {
                    throw new ConfigurationException(ConfigurationException.ReasonEnum.OutOfSequenceUpdateRejected);
                }

                // The three fields are replaced together while the writer lock is held. Readers
                // therefore never pair a navigator from one document with a manager from another.
                m_xml = xmlDoc;
                m_xpath = m_xml.CreateNavigator();
                // The manager is built on the new navigator's name table so the prefix resolves
                // against names atomized in this document.
                m_manager = new XmlNamespaceManager(m_xpath.NameTable);
                m_manager.AddNamespace(PorticaPrefix, PorticaNamespace);
            }
            catch (ApplicationException)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.LockTimeout, Resources.ConfigMgr_WriteLockTimeout);
            }
            catch (NullReferenceException e)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, String.Format("{0} {1}", Resources.ConfigMgr_InternalError, e.Message));
            }
            catch (ArgumentException e)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, String.Format("{0} {1}", Resources.ConfigMgr_InternalError, e.Message));
            }
            finally
            {
                m_rwLock.ReleaseLock();
                trace.Exit();
            }
        }

        private void WriteEventInvalidConfig(string logString)
        {
            // Warning event for a rejected configuration or update. The message text is the only
            // insertion string.
            m_eventLogger.WriteEvent(9030L, new string[] { logString }, EventLogEntryType.Warning);
        }

        private void WriteEventDefaultCfgError(string logString)
        {
            // Error event for failures loading the embedded default or its schema.
            m_eventLogger.WriteEvent(9041L, new string[] { logString }, EventLogEntryType.Error);
        }

        /// <summary>
        /// Parses a stream into a document with m_basicXrs. Since no schema is applied, the
        /// document content itself can only fail as malformed XML, reported as XmlNotWellFormed. A
        /// null stream becomes InternalError.
        /// </summary>
        private XmlDocument ConvertStreamToDoc(Stream stream)
        {
            try
            {
                XmlReader reader = XmlReader.Create(stream, m_basicXrs);
                XmlDocument doc = new XmlDocument();
                doc.Load(reader);
                reader.Close();
                return doc;
            }
            catch (ArgumentNullException e)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, String.Format("{0} {1}", Resources.ConfigMgr_InternalError, e.Message));
            }
            catch (XmlSchemaValidationException)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.SchemaValidationFailed);
            }
            catch (XmlSchemaException)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, Resources.ConfigMgr_SchemaIsCorrupt);
            }
            catch (XmlException e)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.XmlNotWellFormed, e.Message);
            }
        }

        /// <summary>
        /// Loads the on-disk override, if the file exists, into the supplied ConfigurationDocument
        /// and returns true. Any listed read or parse failure is traced and returns false instead
        /// of throwing. The file is opened read-only with read sharing and always closed in the
        /// finally block. No schema check happens here.
        /// </summary>
        private bool GetOnDiskDefaultOverride(ref ConfigurationDocument doc)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool result = false;

            // File.Exists also returns false when the path cannot be checked, so an inaccessible
            // location is treated the same as no override.
            if (File.Exists(m_defaultConfigPath))
            {
                Stream configStream = null;
                // ArgumentOutOfRangeException derives from ArgumentException, and FileNotFound,
                // DirectoryNotFound and PathTooLong derive from IOException. The more derived
                // clauses must come first for the code to compile.
                try
                {
                    trace.Log("Reading on-disk config from: {0}", m_defaultConfigPath);
                    configStream = File.Open(m_defaultConfigPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    XmlDocument onDiskDoc = ConvertStreamToDoc(configStream);
                    // LoadDocument runs only after parsing succeeded, so a malformed file leaves
                    // doc exactly as the caller passed it.
                    doc.LoadDocument(onDiskDoc);
                    result = true;
                    trace.Log("Read successful.");
                }
                catch (ConfigurationException e)
                {
                    trace.Log("Ignoring default config override due to error: {0}", e.Reason);
                }
                catch (ArgumentNullException e)
                {
                    trace.Log("Ignoring default config override due to error: {0}", e.Message);
                }
                catch (ArgumentOutOfRangeException e)
                {
                    trace.Log("Ignoring default config override due to error: {0}", e.Message);
                }
                catch (ArgumentException e)
                {
                    trace.Log("Ignoring default config override due to error: {0}", e.Message);
                }
                catch (PathTooLongException e)
                {
                    trace.Log("Ignoring default config override due to error: {0}", e.Message);
                }
                catch (DirectoryNotFoundException e)
                {
                    trace.Log("Ignoring default config override due to error: {0}", e.Message);
                }
                catch (UnauthorizedAccessException e)
                {
                    trace.Log("Ignoring default config override due to error: {0}", e.Message);
                }
                catch (FileNotFoundException e)
                {
                    trace.Log("Ignoring default config override due to error: {0}", e.Message);
                }
                catch (NotSupportedException e)
                {
                    trace.Log("Ignoring default config override due to error: {0}", e.Message);
                }
                catch (IOException e)
                {
                    trace.Log("Ignoring default config override due to error: {0}", e.Message);
                }
                finally
                {
                    if (configStream != null)
                    {
                        configStream.Close();
                    }
                }
            }
            else
            {
                trace.Log("There is no on-disk override present");
            }

            trace.Exit("Return: {0}", result);
            return result;
        }

        /// <summary>
        /// Schema-checks a configuration string and throws away the parsed document; success simply
        /// means no exception was raised. It uses m_xrs, so schema checking needs Initialize to
        /// have run.
        /// </summary>
        private void ValidateConfig(string config)
        {
            try
            {
                using (XmlReader reader = XmlReader.Create(new StringReader(config), m_xrs))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(reader);
                }
            }
            catch (ArgumentNullException e)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, String.Format("{0} {1}", Resources.ConfigMgr_InternalError, e.Message));
            }
            catch (XmlSchemaValidationException e)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.SchemaValidationFailed, e.Message);
            }
            catch (XmlSchemaException)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.InternalError, Resources.ConfigMgr_SchemaIsCorrupt);
            }
            catch (XmlException e)
            {
                throw new ConfigurationException(ConfigurationException.ReasonEnum.XmlNotWellFormed, e.Message);
            }
        }

        #region Policy to Config Mapping Table

        /// <summary>
        /// One row of the mapping table. Config rows set configXpath and optionally enabledXpath;
        /// registry rows set the three registry fields instead. The delegate decides how the row is
        /// applied. valueType picks the conversion in the generic mappers, switchBoolValue inverts
        /// boolean results, and multiplier and divisor scale numbers when above zero.
        /// </summary>
        class FullArmorPushEntry
        {
            public String configXpath;
            public String enabledXpath;
            public String registryRootKey;
            public String registrySubKey;
            public String registryValue;
            public String fullArmorId;
            public PolicySettingsBase classType;
            public ValueType valueType;
            public ConfigValueUpdate   thisConfigValueUpdate;
            public Boolean switchBoolValue;
            public int multiplier;
            public int divisor;
        }

        /// <summary>
        /// Signature shared by every mapper. MapConfiguration ignores the returned bool.
        /// </summary>
        delegate bool ConfigValueUpdate(FullArmorPushEntry ThisEntry);

        /// <summary>
        /// Filled once by BuildMappingTable and walked in insertion order by MapConfiguration, so
        /// entry order decides which writes happen first.
        /// </summary>
        List<FullArmorPushEntry> m_mappingList = null;
        bool m_mappingTableCreated    = false;


        /// <summary>
        /// Adds a config-backed row. The config path, id, accessor and delegate are required.
        /// enabledXpath may be empty, which makes the row ungated. A missing required argument
        /// throws, and BuildMappingTable catches that, so no row after the bad one is ever added.
        /// </summary>
        private void AddMappingEntry(String        configXPath, 
                             String                enabledXpath,
                             String                fullArmorId, 
                             PolicySettingsBase    classType, 
                             ValueType             valueType, 
                             ConfigValueUpdate   thisConfigValueUpdate,
                             Boolean               switchBoolValue,
                             int                   multiplier, 
                             int                   divisor)
        {

            // verify appropriate parameters are not null
            // classtype and ConfigValueUpdate are not cleared (verify passing of class reference and the updater)
            if (!String.IsNullOrEmpty(configXPath) && !String.IsNullOrEmpty(fullArmorId) && null != classType && null != thisConfigValueUpdate)
            {
                // create the new map entry
                FullArmorPushEntry thisTableEntry = new FullArmorPushEntry();

                thisTableEntry.configXpath            = configXPath;
                thisTableEntry.enabledXpath           = enabledXpath;
                thisTableEntry.fullArmorId            = fullArmorId;
                thisTableEntry.classType              = classType;
                thisTableEntry.valueType              = valueType;
                thisTableEntry.thisConfigValueUpdate  = thisConfigValueUpdate;
                thisTableEntry.switchBoolValue        = switchBoolValue;
                thisTableEntry.multiplier             = multiplier;
                thisTableEntry.divisor                = divisor;
                
                // add it to the list
                m_mappingList.Add(thisTableEntry);
            }
            else
            {
                throw new Exception("Xpath = " + configXPath + "  FullArmorId = " + fullArmorId);
            }
        }        

        
        /// <summary>
        /// Registry-backed counterpart of AddMappingEntry. Root key, subkey, value name, id,
        /// accessor and delegate are all required, and a missing one throws in the same way.
        /// </summary>
        private void AddRegistryMappingEntry(String        rootKey,
                                             String        subKey,
                                             String        keyValue,
                                             String        fullArmorId, 
                                             PolicySettingsBase    classType, 
                                             ValueType           valueType, 
                                             ConfigValueUpdate   thisConfigValueUpdate,
                                             Boolean               switchBoolValue,
                                             int                   multiplier, 
                                             int                   divisor)
        {
            // verify appropriate parameters are not null
            // classtype and ConfigValueUpdate are not cleared (verify passing of class reference and the updater)
            if (!String.IsNullOrEmpty(rootKey) && !String.IsNullOrEmpty(subKey) && !String.IsNullOrEmpty(keyValue) && !String.IsNullOrEmpty(fullArmorId) && null != classType && null != thisConfigValueUpdate)
            {
                // create the new map entry
                FullArmorPushEntry thisTableEntry = new FullArmorPushEntry();

                thisTableEntry.registryRootKey      = rootKey;
                thisTableEntry.registrySubKey       = subKey;
                thisTableEntry.registryValue        = keyValue;
                thisTableEntry.fullArmorId          = fullArmorId;
                thisTableEntry.classType            = classType;
                thisTableEntry.valueType            = valueType;
                thisTableEntry.thisConfigValueUpdate = thisConfigValueUpdate;
                thisTableEntry.switchBoolValue      = switchBoolValue;
                thisTableEntry.multiplier           = multiplier;
                thisTableEntry.divisor              = divisor;

                // add it to the list
                m_mappingList.Add(thisTableEntry);
            }
            else
            {
                throw new Exception("Key = " + rootKey + "\\" + subKey + "\\" + keyValue + "  FullArmorId = " + fullArmorId);
            }
        }

        /// <summary>
        /// Reads one registry value and writes it as a local default. "HKCU" selects the
        /// current-user hive; any other root string selects local machine. A missing key or value
        /// is only traced. A stored value whose type does not match the cast chosen by valueType
        /// throws, and that is caught and traced. The method always returns true.
        /// </summary>
        private bool MapRegistryValue(FullArmorPushEntry thisEntry )
        {
            FunctionTrace trace = FunctionTrace.Enter( MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);
            
            try
            {

                RegistryKey    localKey    = null;
                RegistryKey    thisRegKey  = null;

                // Open the specified registry root key (local machine or current user )
                if (thisEntry.registryRootKey == "HKCU")
                {
                    localKey = Registry.CurrentUser;
                    trace.Log( FunctionTraceLevel.Full, @"HKCU\{0}\{1}", thisEntry.registrySubKey, thisEntry.registryValue );
                }
                else
                {
                    localKey = Registry.LocalMachine;
                    trace.Log( FunctionTraceLevel.Full, @"HKLM\{0}\{1}", thisEntry.registrySubKey, thisEntry.registryValue );
                }
                               
                // Open the specified sub key
                thisRegKey = localKey.OpenSubKey(thisEntry.registrySubKey);

                if (thisRegKey != null)
                {
                    // Get the value from the registry, this will be of the appropriate type
                    object regValue = thisRegKey.GetValue(thisEntry.registryValue);

                    if (regValue != null)
                    {
                        // GetValue returns the value in its registry type, for example an int for
                        // a DWORD, and each case below casts that object directly.
                        PolicySettingsBase fullArmorConfig = thisEntry.classType;

                        trace.Log( FunctionTraceLevel.Full, @"Setting value {0} as value type {1}", regValue, thisEntry.valueType );

                        switch (thisEntry.valueType)
                        {
                            case ValueType.PVT_MULTISTRING:
                            {
                                // Multi-string registry values are read but not written to any
                                // setting.
                                break;
                            }
                            case ValueType.PVT_BOOLEAN:
                            {
                                bool setValue;

                                // Any non-zero DWORD counts as true: 0 gives false, while 1 or 5
                                // give true.
                                if ((int)regValue == 0)
                                {
                                    setValue = false;
                                }
                                else
                                {
                                    setValue = true;
                                }

                                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, thisEntry.fullArmorId, setValue);
                                break;
                            }
                            case ValueType.PVT_POLICY:
                            {
                                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, thisEntry.fullArmorId, (bool)regValue);
                                break;
                            }
                            case ValueType.PVT_ENUM:
                            {
                                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, thisEntry.fullArmorId, (int)regValue);
                                break;
                            }
                            case ValueType.PVT_NUMBER:
                            {
                                // Scaling multiplies first, then divides with integer truncation,
                                // and a factor of zero or less is skipped. Example: 7 with
                                // multiplier 3 and divisor 2 gives 21 / 2 = 10. Every registry row
                                // in the table passes 0 and 0, so those values pass through
                                // unchanged.
                                int setValue = (int)regValue;
                                
                                // do watchdog math conversion if any
                                if (thisEntry.multiplier > 0)
                                {
                                    setValue = setValue * thisEntry.multiplier;
                                    trace.Log( FunctionTraceLevel.Full, @"Conversion factor applied: Setting value {0}", setValue );

                                }
                                if (thisEntry.divisor > 0)
                                {
                                    setValue = setValue / thisEntry.divisor;
                                    trace.Log( FunctionTraceLevel.Full, @"Conversion factor applied: Setting value {0}", setValue );
                                }
                                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, thisEntry.fullArmorId, setValue);
                                break;
                            }
                            case ValueType.PVT_BINARY:
                            {
                                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, thisEntry.fullArmorId, (int)regValue);
                                break;
                            }
                            default:
                            {
                                // PVT_STRING rows, and any type without its own case, cast the
                                // registry value to string.
                                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, thisEntry.fullArmorId, (string)regValue);
                                break;
                            }
                        }
                    }
                    else
                    {
                        trace.Log( FunctionTraceLevel.Full, @"Value not found", thisEntry.registryValue );
                    }
                }
                else
                {
                    trace.Log( FunctionTraceLevel.Full, @"Key not found", thisEntry.registrySubKey );
                }

            }

            catch (Exception e)
            {
                trace.Except(e);
            }

            trace.Exit();
            return true;
        }

        /// <summary>
        /// Generic mapper for config-backed rows. If enabledXpath is set, the policy found there
        /// must read "enabled", or the row does nothing. The config value is then read and,
        /// depending on valueType, written as a bool, int, string array or string local default.
        /// Exceptions are traced and the method still returns true.
        /// </summary>
        private bool MapValue(FullArmorPushEntry thisEntry)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);
            try
            {
                object strObject;
                string enableState=null; 
                int intValue = 0;
                bool enabled = false;
                bool validState = true;
                Status hr;
                ValueType itemValueType;

                // Determine if we need to also find enable state of policy
                Boolean evalAdditionalEnabledPolicy = false;
                // An enabledXpath that is missing, non-policy typed or not enabled leaves the flag
                // false, and the row writes nothing. A non-policy type is also traced. An empty
                // enabledXpath means the row is ungated.
                if ( !String.IsNullOrEmpty(thisEntry.enabledXpath)) 
                {
                    hr = GetValue(thisEntry.enabledXpath, out strObject, out itemValueType);
                    if (Status.Success == hr)
                    {
                        if (ValueType.PVT_POLICY == itemValueType)
                        {
                            enableState = (string)strObject;
                            if ( enableState == PolicyState.enabled.ToString() )
                            {
                                evalAdditionalEnabledPolicy = true;
                            }
                        }
                        else
                        {
                            trace.Log("Error - enable value is not of type PVT_POLICY.  Type returned = {0}",itemValueType.ToString() );
                        }
                    }
                }
                else
                {
                    evalAdditionalEnabledPolicy = true;
                }


                // if we need to evaluate state of additional enabled policy and it is enabled check policy, update if enabled
                if ( evalAdditionalEnabledPolicy )
                {

                    // For a policy-typed config value, enabled follows its state, and any state
                    // other than enabled or disabled marks it invalid, which skips the write. For
                    // a boolean config value, "false" in any case gives intValue 0 and enabled
                    // false; any other text gives 1 and true.
                    hr = GetValue(thisEntry.configXpath, out strObject, out itemValueType);

                    if (Status.Success == hr)
                    {

                        // assume possible error case of null enable state and non null value state, however if we happen to be evaluating
                        // against a PVT_POLICY setting, we determine our enabled status by evaluation.
                        if (itemValueType == ValueType.PVT_POLICY)
                        {
                            if ((string)strObject == PolicyState.disabled.ToString())
                            {
                                enabled = false;
                            }
                            else if ((string)strObject == PolicyState.enabled.ToString())
                            {
                                enabled = true;
                            }
                            else
                            {
                                // error case
                                validState = false;
                            }
                        }

                        if (itemValueType == ValueType.PVT_BOOLEAN)
                        {
                            if (((string)strObject).ToLower() == "false")
                            {
                                intValue   = 0;
                                enabled    = false;
                            }
                            else
                            {
                                intValue   = 1;
                                enabled    = true;
                            }
                        }


                        // attempt to set the the policy state to the enabled state value
                        if ( validState )
                        {

                            // In the case where we are mapping between a PVT_POLICY type and most value types, we have an explicit 
                            // policy state enum being compared against a Boolean value that we just determined. We need to perform
                            // the the switch here if applicable.

                            if (thisEntry.valueType == ValueType.PVT_BOOLEAN || thisEntry.valueType == ValueType.PVT_POLICY )
                            {
                                // Inversion applies only to boolean and policy targets. Example:
                                // with DisableClientDriveMapping/Policy enabled and DisableRemote
                                // reading "True", enabled becomes true, the switch flips it, and
                                // AllowNetworkDrives is written as false.
                                if ( thisEntry.switchBoolValue )
                                {
                                    enabled = !enabled;
                                }
                            }

                            PolicySettingsBase fullArmorConfig = thisEntry.classType;

                            switch (thisEntry.valueType)
                            {
                                case ValueType.PVT_BOOLEAN:
                                {

                                    Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, thisEntry.fullArmorId, enabled);
                                    break;
                                }
                                case ValueType.PVT_POLICY:
                                {
                                    Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, thisEntry.fullArmorId, enabled);
                                    break;
                                }
                                // intValue is set only when the config value was boolean (0 or 1).
                                // For any other config type, the enum setting is written as 0.
                                case ValueType.PVT_ENUM:
                                {
                                    Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, thisEntry.fullArmorId, intValue);
                                    break;
                                }
                                case ValueType.PVT_NUMBER:
                                {
                                    // The text is parsed as an unsigned number and then scaled as
                                    // in MapRegistryValue: multiply, then integer-divide, each
                                    // only when its factor is above zero.
                                    intValue = (int)Convert.ToUInt32((string)strObject);
                                    
                                    // do watchdog math conversion if any
                                    if (thisEntry.multiplier > 0)
                                    {
                                        intValue = intValue * thisEntry.multiplier;
                                    }
                                    if (thisEntry.divisor > 0)
                                    {
                                        intValue = intValue / thisEntry.divisor;
                                    }

                                    Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, thisEntry.fullArmorId, intValue);
                                    break;
                                }
                                case ValueType.PVT_BINARY:
                                {
                                    // The config string is parsed as an unsigned number and
                                    // written as an int, with no scaling.
                                    intValue = (int)Convert.ToUInt32((string)strObject);
                                    Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, thisEntry.fullArmorId, intValue);
                                    break;
                                }
                                case ValueType.PVT_MULTISTRING:
                                {
                                    Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, thisEntry.fullArmorId, (string[])strObject);
                                    break;
                                }
                                default:
                                {
                                    Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, thisEntry.fullArmorId, (string)strObject);
                                    break;
                                }
                            }
                        }
                    }
                }

            }

            catch (Exception e)
            {
                trace.Except(e);
            }

            trace.Exit();
            return true;
        }

        /// <summary>
        /// Splits one ThinWireFlags number into separate settings. The text is parsed as an int,
        /// and each recognised bit that is set writes its own named setting; clear bits write
        /// nothing. Example: 0x23 (35) writes AllowQueueandToss, AllowImageCaching and
        /// DisplayDegradePolicy, but not DisplayDegradeNotifyUser. The row's fullArmorId is not
        /// read; the setting names are fixed here.
        /// </summary>
        private bool MapThinWireFlagsValue(FullArmorPushEntry thisEntry)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

            try
            {
                object strObject;
                Status hr;
                ValueType itemValueType;

                hr = GetValue(thisEntry.configXpath, out strObject, out itemValueType);
                if (hr == Status.Success)
                {
                    PolicySettingsBase  fullArmorConfig = thisEntry.classType;
                    ThinWireFlagValues thinWireFlags = (ThinWireFlagValues)Convert.ToInt32((string)strObject);
                    if ((thinWireFlags & ThinWireFlagValues.AllowQueueandToss) == ThinWireFlagValues.AllowQueueandToss)
                    {
                        Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, "AllowQueueandToss", true);
                    }
                    if ((thinWireFlags & ThinWireFlagValues.AllowImageCaching) == ThinWireFlagValues.AllowImageCaching)
                    {
                        Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, "AllowImageCaching", true);
                    }
                    if ((thinWireFlags & ThinWireFlagValues.DisplayDegradePolicy) == ThinWireFlagValues.DisplayDegradePolicy)
                    {
                        Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, "DisplayDegradePolicy", Obrotro.ICA.EnumDisplayDegrade.DEGRADE_RESOLUTION_FIRST);
                    }
                    if ((thinWireFlags & ThinWireFlagValues.DisplayDegradeNotifyUser) == ThinWireFlagValues.DisplayDegradeNotifyUser)
                    {
                        Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, "DisplayDegradeNotifyUser", true);
                    }
                }
            }

            catch (Exception e)
            {
                trace.Except(e);
            }

            trace.Exit();
            return true;
        }

        /// <summary>
        /// Maps the flag number to the AutoCreateClientPrinters enum: 128 gives All, 129
        /// DefaultOnly, 130 LocalOnly and 132 None. Any other number, a failed read, or a gate that
        /// is not enabled writes nothing. Unlike MapValue, a gate value of non-policy type is
        /// skipped without a trace.
        /// </summary>
        private bool MapAutoCreateClientPrinters(FullArmorPushEntry thisEntry)
        {
            FunctionTrace trace = FunctionTrace.Enter( MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full );

            try
            {
                object strObject;
                string enableState=null;    
                Status hr;
                Boolean evalAdditionalEnabledPolicy = false;
                ValueType itemValueType;

                // Determine if we need to also find enable state of policy
                if ( !String.IsNullOrEmpty(thisEntry.enabledXpath)) 
                {
                    hr = GetValue(thisEntry.enabledXpath, out strObject, out itemValueType);
                    if (Status.Success == hr)
                    {
                        if (ValueType.PVT_POLICY == itemValueType)
                        {
                            enableState = (string)strObject;
                            if ( enableState == PolicyState.enabled.ToString() )
                            {
                                evalAdditionalEnabledPolicy = true;
                            }
                        }
                    }
                }
                else
                {
                    evalAdditionalEnabledPolicy = true;
                }


                // if we need to evaluate state of additional enabled policy and it is enabled check policy, update if enabled
                if ( evalAdditionalEnabledPolicy )
                {

                    hr= GetValue(thisEntry.configXpath, out strObject, out itemValueType);

                    if (hr == Status.Success)
                    {
                        PolicySettingsBase fullArmorConfig = thisEntry.classType;
                        uint intValue = Convert.ToUInt32((string)strObject);
                        switch (intValue)
                        {
                            case 128:
                            {
                                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, "AutoCreateClientPrinters", AutoCreateClientPrintersEnum.All);
                                break;
                            }
                            case 130:
                            {
                                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, "AutoCreateClientPrinters", AutoCreateClientPrintersEnum.LocalOnly);
                                break;
                            }
                            case 129:
                            {
                                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, "AutoCreateClientPrinters", AutoCreateClientPrintersEnum.DefaultOnly);
                                break;
                            }
                            case 132:
                            {
                                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, "AutoCreateClientPrinters", AutoCreateClientPrintersEnum.None);
                                break;
                            }
                        }
                    }
                }

            }

            catch (Exception e)
            {
                trace.Except(e);
            }

            trace.Exit();
            return true;
        }

        /// <summary>
        /// Writes a lossy-compression threshold only when two gates pass. The LossyCompression
        /// policy must be enabled, and then the row's enabledXpath boolean, when it reads
        /// successfully as a boolean, must be "True". A row with no enabledXpath, or one whose
        /// enabled value cannot be read as a boolean, passes on the first gate alone.
        /// </summary>
        private bool MapLossyCompressionThresholds(FullArmorPushEntry thisEntry)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

            try
            {

                object strObject;
                Status hr;
                string enableState = null;
                bool evalAdditionalEnabledPolicy = false;
                ValueType itemValueType;

                // first, make sure the Lossy Compression Policy is Enabled...
                hr = GetValue("Policies/LossyCompression/Policy", out strObject, out itemValueType);
                if (hr == Status.Success && itemValueType == ValueType.PVT_POLICY)
                {
                    enableState = (string)strObject;
                    if (enableState == PolicyState.enabled.ToString())
                    {
                        evalAdditionalEnabledPolicy = true;
                    }
                }

                // if we need to evaluate state of additional threshold_enabled policy and it is enabled check policy, update if enabled
                if (evalAdditionalEnabledPolicy)
                {
                    trace.Log(@"Lossy compression policy enabled; evaluating threshold enabled boolean...");

                    if (!String.IsNullOrEmpty(thisEntry.enabledXpath))
                    {
                        hr = GetValue(thisEntry.enabledXpath, out strObject, out itemValueType);
                        if (Status.Success == hr && ValueType.PVT_BOOLEAN == itemValueType)
                        {
                            evalAdditionalEnabledPolicy = false;
                            // Compared with Boolean.TrueString, which matches the capitalised
                            // "True" that GetValue produces for booleans.
                            if ((string)strObject == Boolean.TrueString) 
                            {
                                evalAdditionalEnabledPolicy = true;
                            }
                            trace.Log(@"threshold enabled = {0}", evalAdditionalEnabledPolicy);
                        }
                    }
                }


                if (evalAdditionalEnabledPolicy)
                {

                    hr = GetValue(thisEntry.configXpath, out strObject, out itemValueType);

                    if (hr == Status.Success)
                    {
                        PolicySettingsBase fullArmorConfig = thisEntry.classType;
                        // Unlike MapValue, the text is parsed as a signed int. Example with the
                        // table's divisor of 1000: a Threshold of "2500" is written as 2, because
                        // integer division drops the remainder.
                        int intValue = Convert.ToInt32((string)strObject);
                        if (thisEntry.multiplier > 0)
                        {
                            intValue = intValue * thisEntry.multiplier;
                            trace.Log(FunctionTraceLevel.Full, @"Units conversion required: multiplying value by {0}...", thisEntry.multiplier);
                        }
                        if (thisEntry.divisor > 0)
                        {
                            intValue = intValue / thisEntry.divisor;
                            trace.Log(FunctionTraceLevel.Full, @"Units conversion required: dividing value by {0}...", thisEntry.divisor);

                        }
                        trace.Log(FunctionTraceLevel.Full, @"Setting threshold = {0}", intValue);
                        Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, thisEntry.fullArmorId, intValue);
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions here are logged as full text through Log rather than through Except.
                trace.Log(e.ToString());
            }

            trace.Exit();
            return true;
        }

        /// <summary>
        /// Maps the selection number to UPDUsage: 0 gives FallbackToUPD, 1 NoUPD and 2 UPDOnly;
        /// other numbers write nothing. The setting name is fixed here rather than taken from the
        /// row, and the gate works as in MapValue.
        /// </summary>
        private bool MapClientPrintDriverToUseValue(FullArmorPushEntry thisEntry)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

            try
            {
                object strObject;
                string enableState=null;    
                Status hr;


                // Determine if we need to also find enable state of policy
                Boolean evalAdditionalEnabledPolicy = false;
                ValueType itemValueType;
                if ( !String.IsNullOrEmpty(thisEntry.enabledXpath)) 
                {
                    hr = GetValue(thisEntry.enabledXpath, out strObject, out itemValueType);
                    if (Status.Success == hr)
                    {
                        if (ValueType.PVT_POLICY == itemValueType)
                        {
                            enableState = (string)strObject;
                            if ( enableState == PolicyState.enabled.ToString() )
                            {
                                evalAdditionalEnabledPolicy = true;
                            }
                        }
                    }
                }
                else
                {
                    evalAdditionalEnabledPolicy = true;
                }


                // if we need to evaluate state of additional enabled policy and it is enabled check policy, update if enabled
                if ( evalAdditionalEnabledPolicy )
                {

                    hr = GetValue(thisEntry.configXpath, out strObject, out itemValueType);

                    if (hr == Status.Success)
                    {
                        PolicySettingsBase fullArmorConfig = thisEntry.classType;
                        uint intValue = Convert.ToUInt32((string)strObject);
                        switch (intValue)
                        {
                            case 0:
                            {
                                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, "UPDUsage", UPDUsageEnum.FallbackToUPD);                        
                                break;
                            }
                            case 1:
                            {
                                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, "UPDUsage", UPDUsageEnum.NoUPD);                        
                                break;
                            }
                            case 2:
                            {
                                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, "UPDUsage", UPDUsageEnum.UPDOnly);
                                break;
                            }
                        }
                    }
                }

            }

            catch (Exception e)
            {
                trace.Except(e);
            }

            trace.Exit();
            return true;
        }

        /// <summary>
        /// Ungated. When the policy reads "enabled", the setting becomes useServerTimeZone. Any
        /// other state that reads successfully, including disabled, writes useClientTimeZone. A
        /// failed read writes nothing.
        /// </summary>
        private bool MapUseLocalTimeOfClient(FullArmorPushEntry thisEntry)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

            try
            {
                object strObject;
                Status hr;
                ValueType itemValueType;

                hr = GetValue(thisEntry.configXpath, out strObject, out itemValueType);
                if (hr == Status.Success)
                {
                    PolicySettingsBase fullArmorConfig = thisEntry.classType;

                    if ((string)strObject == PolicyState.enabled.ToString())
                    {
                        Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, "UseLocalTimeOfClient", UseLocalTimeofClientEnum.useServerTimeZone);
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Full, @"{0} is not enabled.  Value={1}.", thisEntry.configXpath, (string)strObject); 

                        // Set to the legacy (pre-Rhone) default value. This only gets applied if something else doesn't already set the value.
                        trace.Log(FunctionTraceLevel.Full, @"Applying the pre-Rhone default which is to useClientTimeZone"); 

                        Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, "UseLocalTimeOfClient", UseLocalTimeofClientEnum.useClientTimeZone);
                    }
                }
            }


            catch (Exception e)
            {
                trace.Except(e);
            }

            trace.Exit();
            return true;
        }

        /// <summary>
        /// Joins a multi-string into one comma-separated setting: entries "a.dll" and "b.dll"
        /// become "a.dll,b.dll". A value of any other type, or a failed read, writes nothing.
        /// </summary>
        private bool MapLogoffCheckSysModules(FullArmorPushEntry thisEntry)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

            try
            {
                object strObject;
                Status hr;
                ValueType itemValueType;


                hr = GetValue(thisEntry.configXpath, out strObject, out itemValueType);
                if (hr == Status.Success && itemValueType == ValueType.PVT_MULTISTRING)
                {
                    PolicySettingsBase fullArmorConfig = thisEntry.classType;
                    string[] strArray = (string[]) strObject;
                    String commaDelimitedString = String.Join(",",strArray);
                    Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, thisEntry.fullArmorId, commaDelimitedString);

                }
            }
            catch (Exception e)
            {
                trace.Log(e.ToString());
            }

            trace.Exit();
            return true;        
        }

        /// <summary>
        /// Builds the shell module list from the element at configXpath. Its children are module
        /// elements, each expected to have DLLName as first child and NotifyEvent as last. Each
        /// module is stored in m_ShellModuleParams as "dll,event" under its element name, replacing
        /// any earlier entry of that name. The whole accumulated set is then written as one string
        /// array.
        /// </summary>
        private bool MapPicaShellModules(FullArmorPushEntry thisEntry)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

            //initializing status of operation to be success
            bool status = true;

            try
            {
                if (m_ShellModuleParams == null)
                {
                    m_ShellModuleParams = new Dictionary<string, string>();
                }
                // Takes the reader lock itself and calls Find directly, because it walks the node
                // tree instead of going through GetValue. The finally block releases the lock on
                // every exit, including the early return.
                m_rwLock.AcquireReaderLock((int)LockTimeouts.Read);

                XPathNavigator pathToShellModules = Find(thisEntry.configXpath);
                // A missing path returns false at once. A path with no children sets status false,
                // but parsing still runs over the empty content, so nothing is stored or written.
                if (null == pathToShellModules)
                {
                   trace.Log(@"Error - path not found: {0}",thisEntry.configXpath); 
                   status = false;
                   return status;
                }
                else if (!pathToShellModules.HasChildren)
                {
                   trace.Log(@"Error - no child nodes detected for path: {0}",thisEntry.configXpath); 
                   status = false;
                }

                XmlDocument doc = new XmlDocument();
                // The node's markup is reparsed into a standalone document, so doc.ChildNodes
                // holds the configXpath element itself and its ChildNodes are the individual
                // modules.
                doc.LoadXml(pathToShellModules.OuterXml);

                XmlNodeList pluginsNodeList = doc.ChildNodes;
                foreach (XmlNode plugin in pluginsNodeList)
                {
                    string pluginName ;
                    foreach (XmlNode pluginChild in plugin.ChildNodes)
                    {
                        pluginName = pluginChild.Name;
                    
                        // A wrong first or last child name only clears status. The entry is still
                        // stored with that child's text, but the list is not written by this call.
                        XmlNode DLLname = pluginChild.FirstChild;
                        if (DLLname.Name != "DLLName")
                        {
                            status = false;
                            trace.Log(@"Error - node name DllName expected, actual name= {0}", DLLname.Name);
                        }
                        string thisTableEntry = DLLname.InnerText;

                        XmlNode notifyEvent = pluginChild.LastChild;
                        if (notifyEvent.Name != "NotifyEvent")
                        {
                            status = false;
                            trace.Log(@"Error - node name NotifyEvent expected, actual name= {0}", notifyEvent.Name);
                        }
                        // Example: a module element with DLLName "m.dll" and NotifyEvent "3" is
                        // stored as "m.dll,3".
                        thisTableEntry = thisTableEntry + "," + notifyEvent.InnerText;

                        trace.Log("Adding for ShellModules element {0}: {1}", pluginName, thisTableEntry);
                        // Replacing by name keeps one entry per module across all rows and runs.
                        // The lookup only fetches the old value for the trace.
                        if (m_ShellModuleParams.ContainsKey(pluginName))
                        {
                            string removeValue = "{error - not available)";
                            m_ShellModuleParams.TryGetValue(pluginName, out removeValue);
                            trace.Log("Overriding shell module entry {0}, REMOVED value={1}", pluginName, removeValue); 

                            this.m_ShellModuleParams.Remove(pluginName);
                        }     
                              
                        m_ShellModuleParams.Add(pluginName, thisTableEntry);

                    } // completed processing all named children of  shell module list

                    // The array holds every value currently in the dictionary, including ones
                    // stored by earlier rows or earlier MapConfiguration runs, not just the
                    // modules parsed in this call.
                    if (status)
                    {
                        String[] modulePolicyString = new String[m_ShellModuleParams.Count];
                        int count = 0;
                        Dictionary<String,String>.ValueCollection mapValues = m_ShellModuleParams.Values;
                        foreach (string mapValue in mapValues)
                        {
                            modulePolicyString[count] = mapValue;
                            count++;
                        }
                        trace.Log(@"AD policy Config string built: {0}", String.Join(@"\0",modulePolicyString)); 
                        Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(thisEntry.classType, thisEntry.fullArmorId, modulePolicyString);
                    }

                } // completed processing all children of <ShellModules>
            }
                      
            catch (ApplicationException e)
            {
                trace.Except(e);
                status = false;
            }
            finally
            {
                m_rwLock.ReleaseLock();
                trace.Exit("Lock Released");
            }

            return status;

          } // completed MapPicaShellModules

        /// <summary>
        /// Decides the default client printer, gated by enabledXpath. If the config boolean reads
        /// "true", the default becomes ClientDefault. Otherwise a non-empty NetworkDefault binary
        /// value is decoded to a printer UID, kept in m_defaultPrinterUID for
        /// MapSessionPrintersValue, which writes the matching setting. With no such value the
        /// default becomes DoNotAdjust. The row's fullArmorId is not used.
        /// </summary>
        private bool MapDefaultPrinterValues(FullArmorPushEntry thisEntry)
        {
            FunctionTrace trace = FunctionTrace.Enter( MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);
            try
            {
                // Cleared first so a UID from an earlier run cannot match printers when this run
                // finds none. This row is registered before the session printers row, and rows run
                // in order, so the UID is ready before the printer list is parsed.
                m_defaultPrinterUID = null;

                object expectedStringObject;
                Status hr;

                PolicySettingsBase fullArmorConfig = thisEntry.classType;


                // Determine if we need to also find enable state of policy
                Boolean evalAdditionalEnabledPolicy = false;
                string enableState=null;    
                ValueType valueType;

                if ( !String.IsNullOrEmpty(thisEntry.enabledXpath)) 
                {
                    hr = GetValue(thisEntry.enabledXpath, out expectedStringObject, out valueType);
                    if (Status.Success == hr)
                    {
                        if (ValueType.PVT_POLICY == valueType)
                        {
                            enableState = (string)expectedStringObject;
                            if ( enableState == PolicyState.enabled.ToString() )
                            {
                                evalAdditionalEnabledPolicy = true;
                            }
                        }
                    }
                }
                else
                {
                    evalAdditionalEnabledPolicy = true;
                }



                // if we need to evaluate state of additional enabled policy and it is enabled check policy, update if enabled
                if ( evalAdditionalEnabledPolicy )
                {  
                    Boolean itsthemain = false;
                    hr = GetValue (thisEntry.configXpath , out expectedStringObject, out valueType);
                    if ( Status.Success == hr && ValueType.PVT_BOOLEAN == valueType )
                    {
                       // The boolean string from GetValue is "True" or "False", so it is
                       // lowercased before comparing.
                       if((expectedStringObject.ToString().ToLower()) == "true")
                       {
                            itsthemain = true;
                       }
                    }

                    if (itsthemain == true)
                    {
                        
                        Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, "DefaultClientPrinter", "ClientDefault");
                        
                    }
                    else
                    {
                        string tempNetworkDefaultPath = "Policies/DefaultToMainClientPrinter/NetworkDefault";
                        String tempClientPrinterString  = "";
                        hr = GetValue( tempNetworkDefaultPath, out expectedStringObject, out valueType);
                        if (Status.Success == hr && ValueType.PVT_BINARY == valueType && expectedStringObject.ToString().Length > 0)
                        {
                            tempClientPrinterString = expectedStringObject.ToString();
                            trace.Log( @"Printer string = {0}", tempClientPrinterString);
                            trace.Log( @"Value Type = {0}", valueType);


                            // The base64 text from GetValue is decoded, and its first 8 bytes are
                            // read as a little-endian Int64. That is the same field that begins
                            // each printer record in MapSessionPrintersValue.
                            Byte[] atempClientPrinterString = Convert.FromBase64String(tempClientPrinterString);
                            MemoryStream     memoryStream     = new MemoryStream(atempClientPrinterString);
                            BinaryReader     binaryReader     = new BinaryReader(memoryStream,Encoding.Unicode);
                        
                            m_defaultPrinterUID =  (long?)binaryReader.ReadInt64(); 
                            trace.Log( @"Default Printer UID = {0}", m_defaultPrinterUID);
                    
                       
                        }   


                        else
                        {

                            Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, "DefaultClientPrinter", "DoNotAdjust");
                        }
                     }
                }   
            }
            catch (Exception e)
            {
                trace.Except(e);
            }

            trace.Exit();
            return true;
        }


        /// <summary>
        /// Decodes the packed printer connection list and writes it as the SessionPrinters string
        /// array. It is gated by enabledXpath. The count comes from PrinterConnections/Count and
        /// the packed base64 data from configXpath. Records are parsed in turn, and if the data
        /// runs out early, the printers already parsed are kept. A printer whose UID matches
        /// m_defaultPrinterUID also sets DefaultClientPrinter to its \\server\printer path.
        /// </summary>
        private bool MapSessionPrintersValue(FullArmorPushEntry thisEntry)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);


            try
            {
                PolicySettingsBase fullArmorConfig = thisEntry.classType;
                List<PrinterInfo> printersList = new List<PrinterInfo> { };
              
                PrinterInfo singlePrinterInfo;
                                
                int byteposition = 0;
                
                string tempClientPrinterString = "";
                object expectedStringObject;

                string enableState=null;    
                Status hr;

                Boolean evalAdditionalEnabledPolicy = false;
                ValueType valueType;

                if ( !String.IsNullOrEmpty(thisEntry.enabledXpath)) 
                {
                    hr = GetValue(thisEntry.enabledXpath, out expectedStringObject, out valueType);
                    if (Status.Success == hr)
                    {
                        if (ValueType.PVT_POLICY == valueType)
                        {
                            enableState = (string)expectedStringObject;
                            if ( enableState == PolicyState.enabled.ToString() )
                            {
                                evalAdditionalEnabledPolicy = true;
                            }
                        }
                    }
                }
                else
                {
                    evalAdditionalEnabledPolicy = true;
                }

                // if we need to evaluate state of additional enabled policy and it is enabled check policy, update if enabled
                if ( evalAdditionalEnabledPolicy )
                {  
                     
                    UInt32 countBytes = 0;
                    // A count below 1 returns false without writing. If the count cannot be read,
                    // countBytes stays 0, the loop reads nothing, and an empty SessionPrinters
                    // array is written.
                    hr = GetValue("Session/PrinterManagement/PrinterConnections/Count", out expectedStringObject, out valueType);
                    if (Status.Success == hr)
                    {
                        countBytes = Convert.ToUInt32((string)expectedStringObject);
                        trace.Log( @"Printer Count: {0}", countBytes);
                        if (countBytes < 1)
                        {
                            trace.Log("Zero printers - nothing to do.");
                            trace.Exit();
                            return false;
                        }
                    }

                    hr = GetValue(thisEntry.configXpath , out expectedStringObject, out valueType);
                    
                    if (Status.Success == hr)
                    {
                        tempClientPrinterString = expectedStringObject.ToString();
                    }
                    trace.Log( @"Printer string = {0}", tempClientPrinterString);
                    trace.Log( @"Value Type = {0}", valueType);


                    // If the data cannot be read, the string stays empty and decodes to zero
                    // bytes. The reader uses Encoding.Unicode, so each ReadChar consumes two bytes
                    // for ordinary characters.
                    Byte[]       atempClientPrinterString = Convert.FromBase64String(tempClientPrinterString);
                    MemoryStream memoryStream     = new MemoryStream(atempClientPrinterString);
                    BinaryReader binaryReader     = new BinaryReader(memoryStream,Encoding.Unicode);

                    byteposition = 0;          
                    try
                    {
                        // Record layout as read below: Int64 UID, Int32 devmode size, three
                        // NUL-terminated UTF-16 strings (printer, server, driver), one
                        // ApplySettings byte, the devmode bytes, then one pad byte when the
                        // running offset is odd. byteposition tracks the offset only to detect
                        // that padding and is not reset between records.
                        for (int j = 1; j <= countBytes; j += 1)
                        {
                            
                            singlePrinterInfo = new PrinterInfo();

                            singlePrinterInfo.UID = binaryReader.ReadInt64();  byteposition += 8;

                            singlePrinterInfo.Devmodesize = binaryReader.ReadInt32();  byteposition += 4;

                            singlePrinterInfo.PrinterName = new StringBuilder();
                            char tempchar = binaryReader.ReadChar();  byteposition += 2;
                            while (!tempchar.Equals('\0'))
                            {
                                singlePrinterInfo.PrinterName.Append(tempchar);
                                tempchar = binaryReader.ReadChar();  byteposition += 2;
                            }


                            singlePrinterInfo.ServerName = new StringBuilder();
                            tempchar = binaryReader.ReadChar();  byteposition += 2;
                            while (!tempchar.Equals('\0'))
                            {
                                singlePrinterInfo.ServerName.Append(tempchar);
                                tempchar = binaryReader.ReadChar();  byteposition += 2;
                            }

                            singlePrinterInfo.DriverName = new StringBuilder();
                            tempchar = binaryReader.ReadChar();  byteposition += 2;
                            while (!tempchar.Equals('\0'))
                            {
                                singlePrinterInfo.DriverName.Append(tempchar);
                                tempchar = binaryReader.ReadChar();  byteposition += 2;
                            }
                            singlePrinterInfo.ApplySettings = binaryReader.ReadByte(); byteposition += 1;

                            trace.Log( "UID is: " + singlePrinterInfo.UID.ToString() + ",\n" +
                                                                        "Devmodesize is: " + singlePrinterInfo.Devmodesize.ToString() + "\n" +
                                                                        "printer name is: " +  singlePrinterInfo.PrinterName   + "\n" +
                                                                        "server name is: " + singlePrinterInfo.ServerName + "\n" +
                                                                        "Driver name is: " + singlePrinterInfo.DriverName + "\n" +
                                                                        "ApplySettings is: " + singlePrinterInfo.ApplySettings.ToString() + "\n\n");


                            // A devmode size of zero or less reads no devmode bytes and clears
                            // dmFields, so none of the devmode keys appear in that printer's
                            // string.
                            if (singlePrinterInfo.Devmodesize > 0)
                            {
                                Byte[] tempDevmodeData = binaryReader.ReadBytes(singlePrinterInfo.Devmodesize); byteposition += singlePrinterInfo.Devmodesize;
                        
                                DecodeDevmode(out singlePrinterInfo.MyDevMode, tempDevmodeData);

                                trace.Log( "Devmode device name is: " + singlePrinterInfo.MyDevMode.dmDeviceName + "\n" +
                                                                       "dmFields      is: " + singlePrinterInfo.MyDevMode.dmFields + "\n" +
                                                                       "dmPaperSize   is: " + singlePrinterInfo.MyDevMode.dmPaperSize + "\n" +
                                                                       "dmPaperLength is: " + singlePrinterInfo.MyDevMode.dmPaperLength + "\n" +
                                                                       "dmPaperWidth  is: " + singlePrinterInfo.MyDevMode.dmPaperWidth + "\n" +
                                                                       "dmCopies      is: " + singlePrinterInfo.MyDevMode.dmCopies + "\n" +
                                                                       "dmPrintQualityid: " + singlePrinterInfo.MyDevMode.dmPrintQuality + "\n" +
                                                                       "dmOrientation is: " + singlePrinterInfo.MyDevMode.dmOrientation + "\n\n");
                     
                            }
                            else
                            {
                                singlePrinterInfo.MyDevMode.dmFields = 0;
                            }

                            trace.Log( "Byte position is: {0}\n", byteposition);

                            // Example: 8 for UID + 4 for size + "P\0", "S\0" and "D\0" at 4 bytes
                            // each + 1 for ApplySettings = 25 with no devmode. That is odd, so one
                            // pad byte is read and the next record starts at 26. A pad byte
                            // missing at the very end is tolerated.
                            if ((byteposition & 1) == 1)
                            {
                                trace.Log("Odd number: Padding byte (if present) will be skipped.");
                                try
                                {
                                    binaryReader.ReadByte();
                                    byteposition += 1;
                                }

                                catch (EndOfStreamException)
                                {
                                }

                            }
                            else
                            {
                                trace.Log("Even number: Padding byte not present");
                            }

                            
                            printersList.Add(singlePrinterInfo);

                            // The lifted comparison is false while m_defaultPrinterUID is null, so
                            // with no decoded default no printer matches.
                            if ((singlePrinterInfo.UID == m_defaultPrinterUID) && (m_defaultPrinterUID != null))
                            {
                                //if this printer is the default printer, update the policy setting
                                trace.Log("Default printer detected");
                                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, "DefaultClientPrinter", "\\\\" + singlePrinterInfo.ServerName + @"\" + singlePrinterInfo.PrinterName);
                            }
                        }
                    }
                    catch (EndOfStreamException e)
                    {
                        trace.Log( "ERROR - attempt to read past the end of policy");
                        trace.Log( e.ToString());
                    }
                


                    // build the strings and put them into the array      

                    string[] myPrinterStringArray = new string[printersList.Count];
                    // Each printer becomes one comma-separated string. Example: server S, printer
                    // P, ApplySettings 1, dmFields with the copies and orientation bits, copies 2,
                    // orientation 1 and driver D give
                    // \\S\P,applysettingsateverylogon=True,copies=2,orientation=portrait,model=D,location=
                    // with an empty location.
                    int k = 0;
                    string tempstring;

                    foreach (PrinterInfo thisPrinter in printersList)
                    {


                        tempstring = "";

                        //Update printer entry with processed settings. //    \\server\printer,
                        tempstring += "\\\\" + thisPrinter.ServerName + @"\" + thisPrinter.PrinterName + ",";                  
                        // Any non-zero ApplySettings byte gives True; only 0 gives False.
                        if (thisPrinter.ApplySettings > 0)
                        {
                            tempstring += "applysettingsateverylogon=True,";
                        }
                        else
                        {
                            tempstring += "applysettingsateverylogon=False,";
                        }

                        // Each devmode key is emitted only when its DM_ bit is set in dmFields, in
                        // the fixed order below. A paper size of 0 is written as custom.
                        if ((thisPrinter.MyDevMode.dmFields & (uint)DEVMODE_Fields.DM_PAPERSIZE) == (uint)DEVMODE_Fields.DM_PAPERSIZE)
                        {
                    //      if Paperesize devmode field is set...
                            if (thisPrinter.MyDevMode.dmPaperSize == 0)
                            {
                                tempstring = tempstring + "papersize=" + "custom" + ",";
                            }
                            else
                            {
                                tempstring = tempstring + "papersize=" + thisPrinter.MyDevMode.dmPaperSize + ",";
                            }
                        }
                        
                        if ((thisPrinter.MyDevMode.dmFields & (uint)DEVMODE_Fields.DM_PAPERLENGTH) == (uint)DEVMODE_Fields.DM_PAPERLENGTH)
                        {
                    //      if paperlength devmode field is set...
                            tempstring = tempstring + "paperlength=" + thisPrinter.MyDevMode.dmPaperLength + ",";
                        }

                        if ((thisPrinter.MyDevMode.dmFields & (uint)DEVMODE_Fields.DM_PAPERWIDTH) == (uint)DEVMODE_Fields.DM_PAPERWIDTH)
                        {
                    //      if paper width Devmode field is set...
                            tempstring = tempstring + "paperwidth=" + thisPrinter.MyDevMode.dmPaperWidth + ",";
                        }


                        if ((thisPrinter.MyDevMode.dmFields & (uint)DEVMODE_Fields.DM_COPIES) == (uint)DEVMODE_Fields.DM_COPIES)
                        {
                    //      if Copies Devmode field is set...
                            tempstring = tempstring + "copies=" + thisPrinter.MyDevMode.dmCopies + ",";
                        }


                        // A dmCollate of 0 gives False; any other value gives True.
                        if ((thisPrinter.MyDevMode.dmFields & (uint)DEVMODE_Fields.DM_COLLATE) == (uint)DEVMODE_Fields.DM_COLLATE)
                        {
                    //      if Collate Devmode field is set...
                            if (thisPrinter.MyDevMode.dmCollate == 0)
                            {
                                tempstring += "collate=False,";
                            }
                            else
                            {
                                tempstring += "collate=True,";
                            }

                        }
            
                        if ((thisPrinter.MyDevMode.dmFields & (uint)DEVMODE_Fields.DM_PRINTQUALITY) == (uint)DEVMODE_Fields.DM_PRINTQUALITY)
                        {
                    //      if Printquality Devmode field is set...
                            tempstring = tempstring + "printquality=" + thisPrinter.MyDevMode.dmPrintQuality + ",";
                        }
                        // Orientation 1 gives portrait; every other value, including 0, gives
                        // landscape.
                        if ((thisPrinter.MyDevMode.dmFields & (uint)DEVMODE_Fields.DM_ORIENTATION) == (uint)DEVMODE_Fields.DM_ORIENTATION)
                        {
                    //      if Orientation Devmode field is set...
                            if (thisPrinter.MyDevMode.dmOrientation == 1)
                            {
                                tempstring += "orientation=portrait,";
                            }
                            else
                            {
                                tempstring += "orientation=landscape,";
                            }
                        }


                        tempstring = tempstring + "model=" + thisPrinter.DriverName + ",";
            

                        tempstring += "location=";
                    
                        trace.Log("Adding Printer string: {0}", tempstring);
                        myPrinterStringArray[k] = tempstring;
                        k++;
                    }



                    // The whole array is written in one call, including printers parsed before an
                    // early end of data.
                    Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSettingLocalDefault(fullArmorConfig, "SessionPrinters", myPrinterStringArray);
                }
            }


            catch (Exception e)
            {               
                trace.Except(e);
            }

            trace.Exit();
            return true;
        }
        #endregion Policy to Config Mapping Table

        #region method to convert client provided devmode byte array into a devmode struct

        /// <summary>
        /// Turns client devmode bytes into a DEVMODEW by pinning the buffer and marshalling from
        /// its address. A buffer shorter than the structure is copied into a zeroed full-size one,
        /// so missing trailing fields read as zero. From a longer buffer, only the leading
        /// structure-sized part is read. It always returns true, and the handle is freed even if
        /// marshalling throws.
        /// </summary>
        private bool DecodeDevmode(out DEVMODEW devmode, byte[] DevModeData)
        {
            // a devmode shorter than the structure is zero-padded so marshalling stays within the buffer
            int structSize = Marshal.SizeOf(typeof(DEVMODEW));
            byte[] devmodeBuffer = DevModeData;
            if (devmodeBuffer.Length < structSize)
            {
                devmodeBuffer = new byte[structSize];
                Array.Copy(DevModeData, devmodeBuffer, DevModeData.Length);
            }

            GCHandle handle = GCHandle.Alloc(devmodeBuffer, GCHandleType.Pinned);
            try
            {
                 IntPtr ptr = handle.AddrOfPinnedObject();
                 devmode = (DEVMODEW)Marshal.PtrToStructure(ptr, typeof(DEVMODEW));
            }
            finally
            {
                handle.Free();
            }

            return true;
        }
        #endregion method to convert client provided devmode byte array into a devmode struct

        #region Special case entries
        // This Section contains entries that do not fit the basic pattern of the most entries in the mapping table.
        // There are a number of special cases of reading/parsing or writing/preparing mapping entry values that are
        // involved that do not fit the basic pattern. As such, in order to keep the basic mapping tables simple,
        // we deal with these special case entries in code.


        public void  MapConfiguration()
        {
            // Pushes configuration into the policy accessors. It builds the mapping table on the
            // first call, resets the Defaults subkey under the group policy key through the native
            // registry wrappers, then invokes each row's delegate in table order. Mappers catch
            // their own errors, but an exception that escapes one ends the loop, so later rows are
            // skipped for that call.
            FunctionTrace trace = FunctionTrace.Enter( MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);
            
            try
            {

                // The flag is set even if BuildMappingTable caught an exception partway, so a
                // partial table is kept and never rebuilt.
                if (m_mappingTableCreated == false)
                {
                    BuildMappingTable();
                    m_mappingTableCreated = true;
                }

                #region Pre-process special reg key requirements for Full Armor 
                try
                {
                    int intResult = 0;
                    RegistryHandle HLM;
                    intResult = NativeRegistryMethods.RegOpenKeyEx(RegistryHandle.LocalMachine, GroupPolicyRegistry, 0, RegistryAccess.QueryValue | RegistryAccess.SetValue | RegistryAccess.EnumerateSubKey | RegistryAccess.Wow64_64Key, out HLM);

                    // A non-zero result from the open is only traced. The Defaults subkey is then
                    // left as it was and mapping proceeds.
                    if (intResult == 0)
                    {
                        int createResult = 0;
                        RegistryHandle subKeyHandle;


                        String defaultsKeypath = "SOFTWARE\\Obrotro\\GroupPolicy\\Defaults";
                        // RemoveRegKeyPath is called on the full Defaults path before
                        // RegCreateKeyEx creates the Defaults subkey again under the key opened
                        // above.
                        NativeRegistryMethods.RemoveRegKeyPath(defaultsKeypath);

                        trace.Log("RemoveKeyPath for {0}, returned {1}",defaultsKeypath,intResult);

                        intResult = NativeRegistryMethods.RegCreateKeyEx(HLM, GroupPolicyDefaultsRegistry, 0, null, 0, RegistryAccess.CreateSubKey | RegistryAccess.Wow64_64Key, IntPtr.Zero, out subKeyHandle, out createResult);
        
                        trace.Log("RegCreateKeyEx for {0}, returned {1}",GroupPolicyDefaultsRegistry,intResult);
                    }
                    else
                    {
                        trace.Log("RegOpenKeyEx Failed for {0}, returned {1}",GroupPolicyRegistry,intResult);
                    }
                }
                catch (Exception e)
                {
                    // Errors from this registry step are dropped so the mapping rows still run.
                    String s = e.Message;
#pragma warning suppress 219
                    s += "";    // to fool the compiler as we're just dumping the error.
                }
                #endregion Pre-process special reg key requirements for Full Armor

                // Rows run in table order. The default printer row must stay ahead of the session
                // printers row, because the latter reads the UID the former stores.
                foreach (FullArmorPushEntry thisMapEntry in m_mappingList)
                {
                    thisMapEntry.thisConfigValueUpdate(thisMapEntry);
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }

            trace.Exit();
        }

        /// <summary>
        /// Creates one accessor per settings area and registers every mapping row. A row with a
        /// missing required argument throws, and the catch below ends registration there, keeping
        /// only the rows added before it.
        /// </summary>
        private void BuildMappingTable()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

            try
            {
                m_mappingList = new List<FullArmorPushEntry>();

                // First, create actual config accessors

    
                CdmPoliciesAccessors                c_ObrotroPolicyCdmPolicies                   = new CdmPoliciesAccessors(LockSetting.Yes, CacheSetting.No);
                // Each accessor instance is shared by every row that names it and stays referenced
                // by those rows for the life of the table.
                CDMSettingsAccessors                c_ObrotroPolicyCdmSettings                   = new CDMSettingsAccessors(LockSetting.Yes, CacheSetting.No);
                EUEMPoliciesAccessors               c_ObrotroPolicyEuemPolicies                  = new EUEMPoliciesAccessors(LockSetting.Yes, CacheSetting.No);
                EUEMSettingsAccessors               c_ObrotroPolicyEuemSettings                  = new EUEMSettingsAccessors(LockSetting.Yes, CacheSetting.No);
                GraphicsPoliciesAccessors           c_ObrotroPolicyGraphicsPolicies              = new GraphicsPoliciesAccessors(LockSetting.Yes, CacheSetting.No);
                GraphicsSettingsAccessors           c_ObrotroPolicyGraphicsSettings              = new GraphicsSettingsAccessors(LockSetting.Yes, CacheSetting.No);
                ICAPoliciesAccessors                c_ObrotroPolicyIcaPolicies                   = new ICAPoliciesAccessors(LockSetting.Yes, CacheSetting.No);
                ICASettingsAccessors                c_ObrotroPolicyIcaSettings                   = new ICASettingsAccessors(LockSetting.Yes, CacheSetting.No);
                IOPoliciesAccessors                 c_ObrotroPolicyIoPolicies                    = new IOPoliciesAccessors(LockSetting.Yes, CacheSetting.No);
                IOSettingsAccessors                 c_ObrotroPolicyIoSettings                    = new IOSettingsAccessors(LockSetting.Yes, CacheSetting.No);
                MultimediaPoliciesAccessors         c_ObrotroPolicyMultimediaPolicies            = new MultimediaPoliciesAccessors(LockSetting.Yes, CacheSetting.No);
                PicaSessionParametersAccessors      c_ObrotroPolicyPicaSettings                  = new PicaSessionParametersAccessors(LockSetting.Yes, CacheSetting.No);
                PrintingPoliciesAccessors           c_ObrotroPolicyPrintingPolicies              = new PrintingPoliciesAccessors(LockSetting.Yes, CacheSetting.No);
                PrintingSettingsAccessors           c_ObrotroPolicyPrintingSettings              = new PrintingSettingsAccessors(LockSetting.Yes, CacheSetting.No);
                SeamlessAccessors                   c_ObrotroPolicySeamlessSettings              = new SeamlessAccessors(LockSetting.Yes, CacheSetting.No);
                Obrotro.Ica.SessionParametersAccessors              c_ObrotroPolicyServerSettings                = new Obrotro.Ica.SessionParametersAccessors(LockSetting.Yes, CacheSetting.No);
                UXPoliciesAccessors                 c_ObrotroPolicyUxPolicies                    = new UXPoliciesAccessors(LockSetting.Yes, CacheSetting.No);
                VCPoliciesAccessors                 c_ObrotroPolicyVcPolicies                    = new VCPoliciesAccessors(LockSetting.Yes, CacheSetting.No);
                WDSettingsAccessors                 c_ObrotroPolicyWdSettings                    = new WDSettingsAccessors(LockSetting.Yes, CacheSetting.No);
                WinstationAccessors                 c_ObrotroPolicyWinstationSettings            = new WinstationAccessors(LockSetting.Yes, CacheSetting.No);


                // Now, add the mapping config policies
                #region ConnectClientDriver entries
                AddMappingEntry("Policies/ConnectClientDriveAtLogon/TurnOn",
                                "Policies/ConnectClientDriveAtLogon/Policy",
                                "AutoConnectDrives",
                                c_ObrotroPolicyCdmPolicies,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);

                // switchBoolValue inverts the boolean: a Disable* flag reading True is written to
                // its Allow* setting as false, provided DisableClientDriveMapping/Policy is
                // enabled.
                AddMappingEntry("Policies/DisableClientDriveMapping/DisableRemote",
                                "Policies/DisableClientDriveMapping/Policy",
                                "AllowNetworkDrives",
                                c_ObrotroPolicyCdmPolicies,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                true,
                                0,
                                0);
                // A policy-typed config value with a boolean target: "enabled" writes true and
                // "disabled" false, with no gate and no inversion.
                AddMappingEntry("Policies/CDMAsyncWrites/Policy",
                                        "",
                                        "UseAsyncWrites",
                                        c_ObrotroPolicyCdmPolicies,
                                        ValueType.PVT_BOOLEAN,
                                        this.MapValue,
                                        false,
                                        0,
                                        0);
                AddMappingEntry("Policies/DisableClientDriveMapping/DisableFloppyDrive",
                                "Policies/DisableClientDriveMapping/Policy",
                                "AllowFloppyDrives",
                                c_ObrotroPolicyCdmPolicies,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                true,
                                0,
                                0);
                AddMappingEntry("Policies/DisableClientDriveMapping/DisableHardDrive",
                                "Policies/DisableClientDriveMapping/Policy",
                                "AllowFixedDrives",
                                c_ObrotroPolicyCdmPolicies,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                true,
                                0,
                                0);
                AddMappingEntry("Policies/DisableClientDriveMapping/DisableUsb",
                                "Policies/DisableClientDriveMapping/Policy",
                                "AllowRemoveableDrives",
                                c_ObrotroPolicyCdmPolicies,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                true,
                                0,
                                0);
                AddMappingEntry("Policies/DisableClientDriveMapping/DisableCdrom",
                                "Policies/DisableClientDriveMapping/Policy",
                                "AllowCdromDrives",
                                c_ObrotroPolicyCdmPolicies,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                true,
                                0,
                                0);
                // Ungated numeric row. The text is parsed as an unsigned number and written
                // unscaled. If the path is absent, GetValue reports ValueNotFound and the row
                // writes nothing.
                AddMappingEntry("System/DriveRedirector/MaxNetCmds",
                                "",
                                "MaxNetCmds",
                                c_ObrotroPolicyCdmSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/DriveRedirector/DirCacheTimeout",
                                "",
                                "DirCacheTimeout",
                                c_ObrotroPolicyCdmSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/DriveRedirector/CacheTimeout",
                                "",
                                "CacheTimeout",
                                c_ObrotroPolicyCdmSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/DriveRedirector/RequestTimeout",
                                "",
                                "RequestTimeout",
                                c_ObrotroPolicyCdmSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/DriveRedirector/DisableAsyncWrite",
                                "",
                                "DisableAsyncWrite",
                                c_ObrotroPolicyCdmSettings,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/ClientDrive/PreferClientFloppy",
                                "",
                                "PreferClientFloppy",
                                c_ObrotroPolicyCdmSettings,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/DriveRedirector/ExecuteFromMappedDrive",
                                "",
                                "ExecuteFromMappedDrive",
                                c_ObrotroPolicyCdmSettings,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/DriveRedirector/DisableAsyncRead",
                                "",
                                "DisableAsyncRead",
                                c_ObrotroPolicyCdmSettings,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/DriveRedirector/RemovableCacheTimeout",
                                "",
                                "RemovableCacheTimeout",
                                c_ObrotroPolicyCdmSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/DriveRedirector/CacheSize",
                                "",
                                "CacheSize",
                                c_ObrotroPolicyCdmSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/DriveRedirector/CacheFlags",
                                "",
                                "CacheFlags",
                                c_ObrotroPolicyCdmSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/ClientPrinter/DisableMappingAtLogon",
                                "",
                                "ClientPrinterDisableMappingAtLogon",
                                c_ObrotroPolicyCdmSettings,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                #endregion

                #region EUEM Entries
                // Paths beginning with v2 are queried with v2 as the first step, so the value must
                // sit under a v2 element of the live document for these rows to write anything.
                AddMappingEntry("v2/System/Euem/IcaRoundTripCheckWhenIdle",
                                "",
                                "IcaRoundTripCheckWhenIdle",
                                c_ObrotroPolicyEuemPolicies,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("v2/System/Euem/IcaRoundTripCheckPeriod",
                                "",
                                "IcaRoundTripCheckPeriod",
                                c_ObrotroPolicyEuemPolicies,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("v2/System/Euem/IcaRoundTripCheckEnabled",
                                "",
                                "IcaRoundTripCheckEnabled",
                                c_ObrotroPolicyEuemPolicies,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("v2/System/Euem/SemsProcessingQueueLengthLimit",
                                "",
                                "SemsProcessingQueueLengthLimit",
                                c_ObrotroPolicyEuemSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                #endregion

                #region Graphics Entries
                // Divisor 1024 with no multiplier: a MaxLVBMem of 8388608 is written as 8192, and
                // 1000 is written as 0 because of integer division.
                AddMappingEntry("System/WdConfig/MaxLVBMem",
                                "",
                                "MaxDisplayMemory",
                                c_ObrotroPolicyGraphicsPolicies,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                1024);

                AddMappingEntry("Policies/LossyCompression/UseHeavyweightCompression",
                                "Policies/LossyCompression/Policy",
                                "EnableHeavyweightCompression",
                                c_ObrotroPolicyGraphicsPolicies,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Policies/LossyCompression/Level",
                                "Policies/LossyCompression/Policy",
                                "LossyCompressionLevel",
                                c_ObrotroPolicyGraphicsPolicies,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Policies/LossyCompression/ProgressiveCompressionLevel",
                                "Policies/LossyCompression/Policy",
                                "ProgressiveCompressionLevel",
                                c_ObrotroPolicyGraphicsPolicies,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                // Threshold rows use MapLossyCompressionThresholds, with their own _Enabled
                // boolean as enabledXpath and a divisor of 1000: "1500" is written as 1.
                AddMappingEntry("Policies/LossyCompression/ProgressiveCompressionThreshold",
                                "Policies/LossyCompression/ProgressiveCompressionThreshold_Enabled",
                                "ProgressiveCompressionThreshold",
                                c_ObrotroPolicyGraphicsPolicies,
                                ValueType.PVT_NUMBER,
                                this.MapLossyCompressionThresholds,
                                false,
                                0,
                                1000);
                AddMappingEntry("Policies/LossyCompression/Threshold",
                                "Policies/LossyCompression/Threshold_Enabled",
                                "LossyCompressionThreshold",
                                c_ObrotroPolicyGraphicsPolicies,
                                ValueType.PVT_NUMBER,
                                this.MapLossyCompressionThresholds,
                                false,
                                0,
                                1000);
                // NOT_TO_BE_EMPTY only satisfies AddMappingEntry's non-empty check.
                // MapThinWireFlagsValue writes fixed setting names instead of this id.
                AddMappingEntry("System/WdConfig/ThinWireFlags",
                                "",
                                "NOT_TO_BE_EMPTY",
                                c_ObrotroPolicyGraphicsPolicies,
                                ValueType.PVT_NUMBER,
                                this.MapThinWireFlagsValue,
                                false,
                                0,
                                0);
                #endregion

                #region ICA Policies

                AddMappingEntry("Portica/StackListenWait",
                                "",
                                "StackListenTimeout",
                                c_ObrotroPolicyIcaPolicies,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);

                // For this enum row, a boolean config value of True is written as 1 and False as
                // 0. A config value of any other type is written as 0.
                AddMappingEntry("System/AutoClientReconnect/LogToEventLog",
                                "",
                                "ACRLogEvents",
                                c_ObrotroPolicyIcaPolicies,
                                ValueType.PVT_ENUM,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/AutoClientReconnect/Enabled",
                                "",
                                "AllowAutoClientReconnect",
                                c_ObrotroPolicyIcaPolicies,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/AutoClientReconnect/ReqAuthentication",
                                "",
                                "ACRRequireAuth",
                                c_ObrotroPolicyIcaPolicies,
                                ValueType.PVT_ENUM,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Session/PromptForPassword",
                                "",
                                "PromptForPassword",
                                c_ObrotroPolicyIcaPolicies,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/CgpConfig/Timeout",
                                "",
                                "SessionReliabilityTimeout",
                                c_ObrotroPolicyIcaPolicies,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/CgpConfig/Port",
                                "",
                                "SessionReliabilityPort",
                                c_ObrotroPolicyIcaPolicies,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/CgpConfig/Enabled",
                                "",
                                "AcceptSessionReliabilityConnections",
                                c_ObrotroPolicyIcaPolicies,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WsConfig/KeepAliveTimeout",
                                "",
                                "ICAKeepAliveTimeout",
                                c_ObrotroPolicyIcaPolicies,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WsConfig/KeepAliveEnabled",
                                "",
                                "SendICAKeepAlives",
                                c_ObrotroPolicyIcaPolicies,
                                ValueType.PVT_ENUM,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WsConfig/PortNumber",
                                "",
                                "IcaListenerPortNumber",
                                c_ObrotroPolicyIcaPolicies,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/AutoClientReconnect/Timeout",
                                "",
                                "ACRTimeout",
                                c_ObrotroPolicyIcaSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/DetectDelegation",
                                "",
                                "DetectDelegation",
                                c_ObrotroPolicyIcaSettings,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/DisableSSPI",
                                "",
                                "DisableSSPI",
                                c_ObrotroPolicyIcaSettings,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/EnforceAutoLogon",
                                "",
                                "EnforceAutoLogon",
                                c_ObrotroPolicyIcaSettings,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                // Each enable flag and its interval are separate ungated rows, so an interval is
                // written even when its enable flag is false.
                AddMappingEntry("Session/DisconnectTimer/Enable",
                                "",
                                "EnableSessionDisconnectTimer",
                                c_ObrotroPolicyIcaPolicies,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Session/DisconnectTimer/Interval",
                                "",
                                "SessionDisconnectTimerPeriod",
                                c_ObrotroPolicyIcaPolicies,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Session/IdleTimer/Enable",
                                "",
                                "EnableSessionIdleTimer",
                                c_ObrotroPolicyIcaPolicies,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Session/IdleTimer/Interval",
                                "",
                                "SessionIdleTimerInterval",
                                c_ObrotroPolicyIcaPolicies,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Session/ConnectionTimer/Enable",
                                "",
                                "EnableSessionConnectionTimer",
                                c_ObrotroPolicyIcaPolicies,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Session/ConnectionTimer/Interval",
                                "",
                                "SessionConnectionTimerInterval",
                                c_ObrotroPolicyIcaPolicies,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                #endregion

                #region IO Policies
                AddMappingEntry("v2/System/ClientDrive/TryMapToClientDriveLetter",
                                "",
                                "TryMapToClientDriveLetter",
                                c_ObrotroPolicyIoPolicies,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);

                #endregion

                #region IO settings
                AddMappingEntry("Session/AutoClientComPorts",
                                "",
                                "AutoClientComPorts",
                                c_ObrotroPolicyIoSettings,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/ClientDrive/InitialClientDrive",
                                "",
                                "InitialClientDriveLetter",
                                c_ObrotroPolicyIoSettings,
                                ValueType.PVT_STRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/LegacyCdmRedirector/RequestTimeout",
                                "",
                                "CdmRequestTimeout",
                                c_ObrotroPolicyIoSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/LegacyCdmRedirector/MaxNetCommands",
                                "",
                                "CdmMaxNetCommands",
                                c_ObrotroPolicyIoSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/LegacyCdmRedirector/LockAndReadQuota",
                                "",
                                "CdmLockAndReadQuota",
                                c_ObrotroPolicyIoSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/LegacyCdmRedirector/MaxThreads",
                                "",
                                "CdmMaxThreads",
                                c_ObrotroPolicyIoSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                // Multi-string rows pass GetValue's string[] straight through as the setting
                // value.
                AddMappingEntry("System/VirtualClipboard/AdditionalFormats",
                                "",
                                "VirtualClipboardAdditionalFormats",
                                c_ObrotroPolicyIoSettings,
                                ValueType.PVT_MULTISTRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                // Gated by ConnectClientComPortsAtLogon/Policy. TurnOn is written as a boolean
                // without inversion.
                AddMappingEntry("Policies/ConnectClientComPortsAtLogon/TurnOn",
                                "Policies/ConnectClientComPortsAtLogon/Policy",
                                "AutoConnectClientComPorts",
                                c_ObrotroPolicyIoSettings,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                #endregion

                #region Multimedia Policies
                AddMappingEntry("System/SpeedScreenMultimedia/Enabled",
                                "",
                                "EnableRAVE",
                                c_ObrotroPolicyMultimediaPolicies,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/SpeedScreenMultimedia/UseDefaultBufferSize",
                                "",
                                "UseDefaultBufferSize",
                                c_ObrotroPolicyMultimediaPolicies,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                // Gated numeric row: Quality is written only while ClientAudioQuality/Policy reads
                // enabled.
                AddMappingEntry("Policies/ClientAudioQuality/Quality",
                                "Policies/ClientAudioQuality/Policy",
                                "SoundQuality",
                                c_ObrotroPolicyMultimediaPolicies,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Policies/ClientAudioMicrophone/TurnOn",
                                "Policies/ClientAudioMicrophone/Policy",
                                "AllowMicrophoneRedir",
                                c_ObrotroPolicyMultimediaPolicies,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                #endregion


                #region PicaSettings
                AddMappingEntry("Session/AutoClientDrives",
                                "",
                                "AutoClientDrives",
                                c_ObrotroPolicyPicaSettings,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                // The log path and level written here come from the live document, independently
                // of the On-disk values captured during Initialize.
                AddMappingEntry("Portica/LogFile/LogPath",
                                "",
                                "FileLogPath",
                                c_ObrotroPolicyPicaSettings,
                                ValueType.PVT_STRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Portica/LogFile/LogLevel",
                                "",
                                "FileLogLevel",
                                c_ObrotroPolicyPicaSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                // The three ShellModules rows share one id and one dictionary and run in this
                // order. A module defined under v2/v3 therefore replaces one of the same name from
                // System or v2, and each row that parses cleanly rewrites the whole merged list.
                AddMappingEntry("System/PICAShell/ShellModules",
                                "",
                                "PICAShellModules",
                                c_ObrotroPolicyPicaSettings,
                                ValueType.PVT_MULTISTRING,
                                this.MapPicaShellModules,
                                false,
                                0,
                                0);
                AddMappingEntry("v2/System/PICAShell/ShellModules",
                                "",
                                "PICAShellModules",
                                c_ObrotroPolicyPicaSettings,
                                ValueType.PVT_MULTISTRING,
                                this.MapPicaShellModules,
                                false,
                                0,
                                0);
                AddMappingEntry("v2/v3/System/PICAShell/ShellModules",
                                "",
                                "PICAShellModules",
                                c_ObrotroPolicyPicaSettings,
                                ValueType.PVT_MULTISTRING,
                                this.MapPicaShellModules,
                                false,
                                0,
                                0);

                AddMappingEntry("System/WsConfig/OEMId",
                                "",
                                "OEMID",
                                c_ObrotroPolicyPicaSettings,
                                ValueType.PVT_STRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Session/InitialProgram",
                                "",
                                "InitialProgram",
                                c_ObrotroPolicyPicaSettings,
                                ValueType.PVT_STRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Session/WorkDirectory",
                                "",
                                "WorkDirectory",
                                c_ObrotroPolicyPicaSettings,
                                ValueType.PVT_STRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Session/PublishedName",
                                "",
                                "PublishedName",
                                c_ObrotroPolicyPicaSettings,
                                ValueType.PVT_STRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Session/HideTitleBar",
                                "",
                                "HideAppTitleBar",
                                c_ObrotroPolicyPicaSettings,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Session/ShadowClass",
                                "",
                                "ShadowClass",
                                c_ObrotroPolicyPicaSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Session/Username",
                                "",
                                "UserName",
                                c_ObrotroPolicyPicaSettings,
                                ValueType.PVT_STRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Session/Domain",
                                "",
                                "DomainName",
                                c_ObrotroPolicyPicaSettings,
                                ValueType.PVT_STRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Session/Protocol",
                                "",
                                "ProtocolType",
                                c_ObrotroPolicyPicaSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Session/Name",
                                "",
                                "SessionName",
                                c_ObrotroPolicyPicaSettings,
                                ValueType.PVT_STRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/Farm",
                                "",
                                "FarmName",
                                c_ObrotroPolicyPicaSettings,
                                ValueType.PVT_STRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/InputBufferLength",
                                "",
                                "WdInputBufferLength",
                                c_ObrotroPolicyPicaSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                // These paths start with Config, which Find qualifies like any other step, giving
                // /pica:Config/pica:System/pica:Portica/....
                AddMappingEntry("Config/System/Portica/PipeConnectTimeout",
                                "",
                                "PipeConnectTimeout",
                                c_ObrotroPolicyPicaSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Config/System/Portica/PipeIOTimeout",
                                "",
                                "PipeIOTimeout",
                                c_ObrotroPolicyPicaSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Config/System/Portica/ThreadShutdownTimeout",
                                "",
                                "ThreadShutdownTimeout",
                                c_ObrotroPolicyPicaSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                // AllowedList is read as a number and written to PicaMinEncryptionLevel only while
                // ClientSecurityRequirement/Policy is enabled.
                AddMappingEntry("Policies/ClientSecurityRequirement/AllowedList",
                                "Policies/ClientSecurityRequirement/Policy",
                                "PicaMinEncryptionLevel",
                                c_ObrotroPolicyPicaSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                #endregion

                #region Printing policies
                // Uses MapDefaultPrinterValues, which ignores the SynchronousCreate id and writes
                // DefaultClientPrinter. It must stay before the session printers row so the
                // default UID is decoded first.
                AddMappingEntry("Policies/DefaultToMainClientPrinter/TurnOn",
                                "Policies/DefaultToMainClientPrinter/Policy",
                                "SynchronousCreate",
                                c_ObrotroPolicyPrintingPolicies,
                                ValueType.PVT_BOOLEAN,
                                this.MapDefaultPrinterValues,
                                false,
                                0,
                                0);
                // Shares the DefaultToMainClientPrinter gate. valueType is not consulted by
                // MapSessionPrintersValue, which always writes SessionPrinters.
                AddMappingEntry("Session/PrinterManagement/PrinterConnections/Data",
                                "Policies/DefaultToMainClientPrinter/Policy",
                                "SessionPrinters",
                                c_ObrotroPolicyPrintingPolicies,
                                ValueType.PVT_MULTISTRING,
                                this.MapSessionPrintersValue,
                                false,
                                0,
                                0);
                // Same id as the default printer row, but written here by MapValue as an ungated
                // boolean from SynchronousCreate.
                AddMappingEntry("Session/PrinterManagement/SynchronousCreate",
                                "",
                                "SynchronousCreate",
                                c_ObrotroPolicyPrintingPolicies,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);

                // Inverted boolean: TurnOn reading True writes ClientPrinterNames as false while
                // LegacyClientPrinters/Policy is enabled.
                AddMappingEntry("Policies/LegacyClientPrinters/TurnOn",
                                "Policies/LegacyClientPrinters/Policy",
                                "ClientPrinterNames",
                                c_ObrotroPolicyPrintingPolicies,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                true,
                                0,
                                0);

                // Flag numbers are translated to AutoCreateClientPrinters enum values by
                // MapAutoCreateClientPrinters, not written as numbers.
                AddMappingEntry("Policies/ConnectClientPrinterAtLogon/Flag",
                                "Policies/ConnectClientPrinterAtLogon/Policy",
                                "AutoCreateClientPrinters",
                                c_ObrotroPolicyPrintingPolicies,
                                ValueType.PVT_NUMBER,
                                this.MapAutoCreateClientPrinters,
                                false,
                                0,
                                0);
                AddMappingEntry("Policies/ModifiedPrinterProperties/WriteMethod",
                                "Policies/ModifiedPrinterProperties/Policy",
                                "RetainPrinterProperties",
                                c_ObrotroPolicyPrintingPolicies,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Policies/ClientPrintingForNetworkPrinter/Flag",
                                "Policies/ClientPrintingForNetworkPrinter/Policy",
                                "AllowDirectConnectToPrintServer",
                                c_ObrotroPolicyPrintingPolicies,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Policies/PrintDriverAutoInstall/TurnOn",
                                "Policies/PrintDriverAutoInstall/Policy",
                                "AllowInboxDriverAutoInstall",
                                c_ObrotroPolicyPrintingPolicies,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                // Selection numbers 0 to 2 are mapped to UPDUsage enum values by
                // MapClientPrintDriverToUseValue.
                AddMappingEntry("Policies/ClientPrintDriverToUse/Selection",
                                "Policies/ClientPrintDriverToUse/Policy",
                                "UPDUsage",
                                c_ObrotroPolicyPrintingPolicies,
                                ValueType.PVT_NUMBER,
                                this.MapClientPrintDriverToUseValue,
                                false,
                                0,
                                0);
                #endregion

                #region SeamlessSettings
                AddMappingEntry("System/Seamless/WorkerFullCheckInterval",
                                "",
                                "WorkerFullCheckInterval",
                                c_ObrotroPolicySeamlessSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/Seamless/SeamlessFlags",
                                "",
                                "SeamlessFlags",
                                c_ObrotroPolicySeamlessSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                // Written as one comma-joined string by MapLogoffCheckSysModules rather than as an
                // array.
                AddMappingEntry("System/Seamless/LogoffCheckSysModules",
                                "",
                                "LogoffCheckSysModules",
                                c_ObrotroPolicySeamlessSettings,
                                ValueType.PVT_MULTISTRING,
                                this.MapLogoffCheckSysModules,
                                false,
                                0,
                                0);
                // The leading slash is removed by Find, so this queries the same element as the
                // path without it.
                AddMappingEntry("/v2/v3/System/Seamless/PublishedAppCommandLineFlags",
                                "",
                                "PublishedAppCommandLineFlags",
                                c_ObrotroPolicySeamlessSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/Seamless/WorkerWaitInterval",
                                "",
                                "WorkerWaitInterval",
                                c_ObrotroPolicySeamlessSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("/v2/v3/System/Seamless/LogoffCheckerStartupDelayInSeconds",
                                "",
                                "LogoffCheckerStartupDelayInSeconds",
                                c_ObrotroPolicySeamlessSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("v2/v3/System/Seamless/LogoffCheckIntervalWin16",
                                "",
                                "LogoffCheckIntervalWin16",
                                c_ObrotroPolicySeamlessSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                #endregion

                #region ServerSettings
                // ServerSettings repeats several PicaSettings rows with the same paths and ids, so
                // each of those values is written to both accessors.
                AddMappingEntry("System/WsConfig/OEMId",
                                "",
                                "OEMID",
                                c_ObrotroPolicyServerSettings,
                                ValueType.PVT_STRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Session/InitialProgram",
                                "",
                                "InitialProgram",
                                c_ObrotroPolicyServerSettings,
                                ValueType.PVT_STRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Session/WorkDirectory",
                                "",
                                "WorkDirectory",
                                c_ObrotroPolicyServerSettings,
                                ValueType.PVT_STRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Session/PublishedName",
                                "",
                                "PublishedName",
                                c_ObrotroPolicyServerSettings,
                                ValueType.PVT_STRING,
                                this.MapValue,
                                false,
                                0,
                                0);
               AddMappingEntry("Session/Username",
                                "",
                                "UserName",
                                c_ObrotroPolicyServerSettings,
                                ValueType.PVT_STRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Session/Domain",
                                "",
                                "DomainName",
                                c_ObrotroPolicyServerSettings,
                                ValueType.PVT_STRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Session/Protocol",
                                "",
                                "ProtocolType",
                                c_ObrotroPolicyServerSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                  #endregion

                #region UXPolicies
                // Policy-typed rows with inversion: an enabled TurnOffWallpaper policy writes
                // AllowWallpaper as false, disabled writes true, and any other state writes
                // nothing.
                AddMappingEntry("Policies/TurnOffWallpaper/Policy",
                                "",
                                "AllowWallpaper",
                                c_ObrotroPolicyUxPolicies,
                                ValueType.PVT_POLICY,
                                this.MapValue,
                                true,
                                0,
                                0);
                AddMappingEntry("Policies/TurnOffMenuWindowAnimation/Policy",
                                "",
                                "AllowMenuAnimation",
                                c_ObrotroPolicyUxPolicies,
                                ValueType.PVT_POLICY,
                                this.MapValue,
                                true,
                                0,
                                0);
                AddMappingEntry("Policies/DoNotShowWindowContentsWhileDragging/Policy",
                                "",
                                "ViewWindowContentsWhileDragging",
                                c_ObrotroPolicyUxPolicies,
                                ValueType.PVT_POLICY,
                                this.MapValue,
                                true,
                                0,
                                0);
                // MapUseLocalTimeOfClient ignores valueType and the id, and writes
                // UseLocalTimeOfClient according to the policy state.
                AddMappingEntry("Policies/DoNotUseLocalTimeOfClient/Policy",
                                "",
                                "UseLocalTimeOfClient",
                                c_ObrotroPolicyUxPolicies,
                                ValueType.PVT_POLICY,
                                this.MapUseLocalTimeOfClient,
                                false,
                                0,
                                0);
                #endregion

                #region VirtualChannelPolicies
                // Same inverted pattern as the UX rows: each Disable* policy in enabled state
                // writes its Allow* setting as false.
                AddMappingEntry("Policies/DisableClientAudioMapping/Policy",
                                "",
                                "AllowAudioRedirection",
                                c_ObrotroPolicyVcPolicies,
                                ValueType.PVT_POLICY,
                                this.MapValue,
                                true,
                                0,
                                0);
                AddMappingEntry("Policies/DisableClientCOMPortMapping/Policy",
                                "",
                                "AllowComPortRedirection",
                                c_ObrotroPolicyVcPolicies,
                                ValueType.PVT_POLICY,
                                this.MapValue,
                                true,
                                0,
                                0);
                AddMappingEntry("Policies/DisableClientLPTPortMapping/Policy",
                                "",
                                "AllowLptPortRedirection",
                                c_ObrotroPolicyVcPolicies,
                                ValueType.PVT_POLICY,
                                this.MapValue,
                                true,
                                0,
                                0);
                AddMappingEntry("Policies/DisableClientPrinterMapping/Policy",
                                "",
                                "AllowPrinterRedir",
                                c_ObrotroPolicyVcPolicies,
                                ValueType.PVT_POLICY,
                                this.MapValue,
                                true,
                                0,
                                0);
                AddMappingEntry("Policies/DisableClientClipboardMapping/Policy",
                                "",
                                "AllowClipboardRedir",
                                c_ObrotroPolicyVcPolicies,
                                ValueType.PVT_POLICY,
                                this.MapValue,
                                true,
                                0,
                                0);
                // Bandwidth limits are written only while their own Policy element is enabled, and
                // the values pass through unscaled.
                AddMappingEntry("Policies/ClientDriveBandwidth/AllowedBandwidth",
                                "Policies/ClientDriveBandwidth/Policy",
                                "LimitCdmBw",
                                c_ObrotroPolicyVcPolicies,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Policies/LimitPrinterBandwidth/AllowedBandwidth",
                                "Policies/LimitPrinterBandwidth/Policy",
                                "LimitPrinterBw",
                                c_ObrotroPolicyVcPolicies,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Policies/OverallBandwidth/AllowedBandwidth",
                                "Policies/OverallBandwidth/Policy",
                                "LimitOverallBw",
                                c_ObrotroPolicyVcPolicies,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Policies/ClientTwainBandwidth/AllowedBandwidth",
                                "Policies/ClientTwainBandwidth/Policy",
                                "LimitTwainBw",
                                c_ObrotroPolicyVcPolicies,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Policies/ClientAudioBandwidth/AllowedBandwidth",
                                "Policies/ClientAudioBandwidth/Policy",
                                "LimitAudioBw",
                                c_ObrotroPolicyVcPolicies,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Policies/ClientLptBandwidth/AllowedBandwidth",
                                "Policies/ClientLptBandwidth/Policy",
                                "LimitLptBw",
                                c_ObrotroPolicyVcPolicies,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Policies/ClientComBandwidth/AllowedBandwidth",
                                "Policies/ClientComBandwidth/Policy",
                                "LimitComBW",
                                c_ObrotroPolicyVcPolicies,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("Policies/ClientClipboardBandwidth/AllowedBandwidth",
                                "Policies/ClientClipboardBandwidth/Policy",
                                "LimitClipbdBW",
                                c_ObrotroPolicyVcPolicies,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                // Gated by the v2 RemoteUSBDevices policy. FineGrained is passed on as a string
                // array.
                AddMappingEntry("v2/Policies/RemoteUSBDevices/TurnOn",
                                "v2/Policies/RemoteUSBDevices/Policy",
                                "AllowUSBSupport",
                                c_ObrotroPolicyVcPolicies,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("v2/Policies/RemoteUSBDevices/FineGrained",
                                "v2/Policies/RemoteUSBDevices/Policy",
                                "USBDeviceRules",
                                c_ObrotroPolicyVcPolicies,
                                ValueType.PVT_MULTISTRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                #endregion

                #region WinstationSettings
                // WdSettings rows are all ungated and unscaled, and each is converted according to
                // its valueType alone.
                AddMappingEntry("System/WdConfig/SessionBandwidthCap",
                                "",
                                "SessionBandwidthCap",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/LineLoadingPercent",
                                "",
                                "LineLoadingPercent",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/Bandwidth",
                                "",
                                "VirtualChannelBandwidthCap",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_MULTISTRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/CDMFlowCtrlTimeout",
                                "",
                                "CDMFlowCtrlTimeout",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/CPMFlowCtrlTimeout",
                                "",
                                "CPMFlowCtrlTimeout",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/MaxICAPacketLength",
                                "",
                                "MaxICAPacketLength",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/V3HeavyThresholdKbitsPerSec",
                                "",
                                "V3HeavyThresholdKbitsPerSec",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
				AddMappingEntry("System/WdConfig/ActiveLatencyPeriodInSeconds",
                                "",
                                "ActiveLatencyPeriodInSeconds",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/V3MediumThresholdKbitsPerSec",
                                "",
                                "V3MediumThresholdKbitsPerSec",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/CongestionMonitoring",
                                "",
                                "CongestionMonitoring",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);

                AddMappingEntry("System/WdConfig/ReducerDLL",
                                "",
                                "ReducerDLL",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_STRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/ReducerOverrideMask",
                                "",
                                "ReducerOverrideMask",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/CookieMaxSize",
                                "",
                                "CookieMaxSize",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/UnicodeInjectionFlag",
                                "",
                                "UnicodeInjectionFlags",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/IMEFileRemap",
                                "",
                                "IMEFileRemap",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/ModifyUnicodeKeyboard",
                                "",
                                "ModifyUnicodeKeyboard",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/CookieQueryTimeout",
                                "",
                                "CookieQueryTimeout",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/Buffering",
                                "",
                                "VirtualChannelBuffering",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_MULTISTRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/TWFlowCtrlTimeout",
                                "",
                                "TWFlowCtrlTimeout",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
               
                AddMappingEntry("System/WdConfig/Priority",
                                "",
                                "VirtualChannelPriority",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_MULTISTRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/MaxLargeLVBMemSize",
                                "",
                                "MaxLargeLVBMemSize",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/MaxLargeLVBMemNum",
                                "",
                                "MaxLargeLVBMemNum",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/DriveOptimizeDisable",
                                "",
                                "DriveOptimizeDisable",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/WdFlag",
                                "",
                                "WdFlag",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/WdPrefix",
                                "",
                                "WdPrefix",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_STRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/WdDLL",
                                "",
                                "WdDLL",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_STRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/EnableMouseFeedback",
                                "",
                                "EnableMouseFeedback",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/ShortFrameReviewTime",
                                "",
                                "ShortFrameReviewTime",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/StartThreshold",
                                "",
                                "MouseClickStartThreshold",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/DirectoryCachingTimeoutInMs",
                                "",
                                "DirectoryCachingTimeoutInMs",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/StopThreshold",
                                "",
                                "MouseClickStopThreshold",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/ShortFrameBuildupTime",
                                "",
                                "ShortFrameBuildupTime",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/CredentialsQueryTimeout",
                                "",
                                "CredentialsQueryTimeout",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/WdName",
                                "",
                                "WDName",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_STRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/LongFrameBuildupTime",
                                "",
                                "LongFrameBuildupTime",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WdConfig/LongFrameReviewTime",
                                "",
                                "LongFrameReviewTime",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WsConfig/PdCrypt1/PdClass",
                                "",
                                "PDCrypt1PdClass",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WsConfig/PdCrypt1/PdDLL",
                                "",
                                "PDCrypt1PdDLL",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_STRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WsConfig/PdCrypt1/PdFlag",
                                "",
                                "PDCrypt1PdFlag",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WsConfig/PdCrypt1/PdName",
                                "",
                                "PDCrypt1PdName",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_STRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WsConfig/PdRFrame/PdClass",
                                "",
                                "PDRFramePdClass",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WsConfig/PdRFrame/PdDLL",
                                "",
                                "PDRFramePdDLL",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_STRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WsConfig/PdRFrame/PdFlag",
                                "",
                                "PDRFramePdFlag",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WsConfig/PdRFrame/PdName",
                                "",
                                "PDRFramePdName",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_STRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WsConfig/PICATDTCP/PdClass",
                                "",
                                "PicaTdTcpPdClass",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WsConfig/PICATDTCP/PdDLL",
                                "",
                                "PicaTdTcpPdDLL",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_STRING,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WsConfig/PICATDTCP/PdFlag",
                                "",
                                "PicaTdTcpPdFlag",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WsConfig/PICATDTCP/PdName",
                                "",
                                "PicaTdTcpPdName",
                                c_ObrotroPolicyWdSettings,
                                ValueType.PVT_STRING,
                                this.MapValue,
                                false,
                                0,
                                0);

                // Rows from here write to the winstation accessor, apart from the
                // SpeedScreenMultimedia row below.
                AddMappingEntry("System/WsConfig/Enable",
                                "",
                                "WsConfigEnable",
                                c_ObrotroPolicyWinstationSettings,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WsConfig/OutputBufferLength",
                                "",
                                "WsConfigOutputBufferLength",
                                c_ObrotroPolicyWinstationSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WsConfig/OutputBufferCount",
                                "",
                                "WsConfigOutputBufferCount",
                                c_ObrotroPolicyWinstationSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WsConfig/KeepAliveForcePing",
                                "",
                                "WsConfigKeepAliveForcePing",
                                c_ObrotroPolicyWinstationSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WsConfig/LocalhostOnlyAccess",
                                "",
                                "LocalhostOnlyAccess",
                                c_ObrotroPolicyWinstationSettings,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);
                // The only row that writes to the graphics settings accessor.
                AddMappingEntry("System/SpeedScreenMultimedia/DisabledDuringShadowing",
                                "",
                                "SpeedScreenMultimediaShadowDisable",
                                c_ObrotroPolicyGraphicsSettings,
                                ValueType.PVT_BOOLEAN,
                                this.MapValue,
                                false,
                                0,
                                0);

                AddMappingEntry("System/WsConfig/OutputBufferDelay",
                                "",
                                "WsConfigOutputBufferDelay",
                                c_ObrotroPolicyWinstationSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WsConfig/InteractiveDelay",
                                "",
                                "WsConfigInteractiveDelay",
                                c_ObrotroPolicyWinstationSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                AddMappingEntry("System/WsConfig/Count",
                                "",
                                "WsConfigCount",
                                c_ObrotroPolicyWinstationSettings,
                                ValueType.PVT_NUMBER,
                                this.MapValue,
                                false,
                                0,
                                0);
                #endregion


                // This next group of entries contains no policy associated with the configured values, but reads
                // the registry directly (and then can perform some "policy to config" mapping)
                #region Registry direct entries

                AddRegistryMappingEntry("HKLM", "Software\\Obrotro\\Print",
                                        "SessionCloseTimeout",
                                        "PrintSessionCloseTimeout",
                                        c_ObrotroPolicyPrintingSettings,
                                        ValueType.PVT_NUMBER,
                                        MapRegistryValue,
                                        false,
                                        0,
                                        0);
                // Registry rows read values directly through MapRegistryValue. valueType selects
                // the cast applied to the stored value.
                AddRegistryMappingEntry("HKLM", "Software\\Obrotro\\Print",
                                        "RequestTimeout",
                                        "PrintRequestTimeout",
                                        c_ObrotroPolicyPrintingSettings,
                                        ValueType.PVT_NUMBER,
                                        MapRegistryValue,
                                        false,
                                        0,
                                        0);
                AddRegistryMappingEntry("HKLM", "Software\\Obrotro\\Print",
                                        "CompressionLevel",
                                        "PrintCompressionLevel",
                                        c_ObrotroPolicyPrintingSettings,
                                        ValueType.PVT_NUMBER,
                                        MapRegistryValue,
                                        false,
                                        0,
                                        0);
                // The only HKCU row, so it is read from the hive of the account running the
                // mapping.
                AddRegistryMappingEntry("HKCU", "Software\\Obrotro",
                                        "DebugCPViewer",
                                        "DebugCPViewer",
                                        c_ObrotroPolicyPrintingSettings,
                                        ValueType.PVT_STRING,
                                        MapRegistryValue,
                                        false,
                                        0,
                                        0);
                AddRegistryMappingEntry("HKLM", "Software\\Obrotro\\Print",
                                        "DebugFlags",
                                        "PrintDebugFlags",
                                        c_ObrotroPolicyPrintingSettings,
                                        ValueType.PVT_NUMBER,
                                        MapRegistryValue,
                                        false,
                                        0,
                                        0);
                #endregion

                #region Full Armor Mapping entries

                // The registry value is cast to string, so a value stored in another registry type
                // throws inside MapRegistryValue; the exception is traced and nothing is written.
                AddRegistryMappingEntry("HKLM",
                                        "Software\\Obrotro\\UniversalPrintDrivers",
                                        "Driver List",
                                        "UPDDriverPreference",
                                        c_ObrotroPolicyPrintingPolicies,
                                        ValueType.PVT_STRING ,
                                        MapRegistryValue,
                                        false,
                                        0,
                                        0);


                
                // Boolean registry rows expect a DWORD: 0 writes false and any other number writes
                // true.
                AddRegistryMappingEntry("HKLM",
                                        "Software\\Obrotro\\PortICA\\Thinwire",
                                        "EnableExtraColorCompression",
                                        "ExtraColorCompression",
                                        c_ObrotroPolicyGraphicsPolicies,
                                        ValueType.PVT_BOOLEAN,
                                        MapRegistryValue,
                                        false,
                                        0,
                                        0);
                
                AddRegistryMappingEntry("HKLM",
                                        "Software\\Obrotro\\PortICA\\Thinwire",
                                        "ExtraColorCompressionThreshold",
                                        "ExtraColorCompressionThreshold",
                                        c_ObrotroPolicyGraphicsPolicies,
                                        ValueType.PVT_NUMBER,
                                        MapRegistryValue,
                                        false,
                                        0,
                                        0);

                AddRegistryMappingEntry("HKLM",
                                        "Software\\Obrotro\\PortICA\\Thinwire",
                                        "MaxFramesPerSecond",
                                        "FramesPerSecond",
                                        c_ObrotroPolicyGraphicsPolicies,
                                        ValueType.PVT_NUMBER,
                                        MapRegistryValue,
                                        false,
                                        0,
                                        0);
                AddRegistryMappingEntry("HKLM",
                                        "Software\\Obrotro\\PortICA\\Thinwire",
                                        "EnableMovingImageCompression",
                                        "MovingImageCompressionConfiguration",
                                        c_ObrotroPolicyGraphicsPolicies,
                                        ValueType.PVT_BOOLEAN,
                                        MapRegistryValue,
                                        false,
                                        0,
                                        0);
                AddRegistryMappingEntry("HKLM",
                                        "Software\\Obrotro\\PortICA\\Thinwire",
                                        "TargetMinimumFrameRate",
                                        "TargetedMinimumFramesPerSecond",
                                        c_ObrotroPolicyGraphicsPolicies,
                                        ValueType.PVT_NUMBER,
                                        MapRegistryValue,
                                        false,
                                        0,
                                        0);

                AddRegistryMappingEntry("HKLM",
                                        "Software\\Obrotro\\PortICA\\Thinwire",
                                        "MinimumImageQuality",
                                        "MinimumAdaptiveDisplayJpegQuality",
                                        c_ObrotroPolicyGraphicsPolicies,
                                        ValueType.PVT_NUMBER,
                                        MapRegistryValue,
                                        false,
                                        0,
                                        0);
                #endregion

            }
            catch (Exception e)
            {
                // Registration stops at the first failing row. The table keeps the rows added so
                // far, and MapConfiguration still marks it built.
                trace.Log("BuildMappingTable Exception");
                trace.Except(e);
            }
            trace.Exit();
        }
        #endregion Special case entries

        // constants for configuration manager
        private static class LockTimeouts
        {
            #region Public Constants
            /// <summary>
            /// Both locks wait up to 2000 ms. Beyond that ReaderWriterLock throws
            /// ApplicationException, which the getters and SetConfig translate.
            /// </summary>
            public const Int32      Read                            = 2000; //milliseconds before read lock will be abandoned
            public const Int32      Write                           = 2000; //milliseconds before write lock will be abandoned
            #endregion
        }        
        
        /// <summary>
        /// Bit masks tested by MapThinWireFlagsValue; each set bit writes one setting.
        /// </summary>
        [Flags]
        private enum ThinWireFlagValues : int
        {
            AllowQueueandToss               = 0x00000001,
            AllowImageCaching               = 0x00000002,
            DisplayDegradePolicy            = 0x00000020,
            DisplayDegradeNotifyUser        = 0x00000040,
        };
    }
}
