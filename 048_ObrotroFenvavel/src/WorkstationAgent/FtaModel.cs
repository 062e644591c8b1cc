/*
 * Builds an XML snapshot of the file type associations found under the registry classes root.
 * ToString hands the model to XmlSerializer, which calls WriteXml. WriteXml walks every subkey
 * whose name starts with '.', plus a fixed mailto entry, and keeps only the extensions whose file
 * types have an open or edit executable. Each Extension collects its file types from its default
 * value and its OpenWithProgids key, and FileType.GetFileType reads each one's commands, using
 * ExeNameExtractor to split the executable from its arguments. ExistValidFileTypes fills the list
 * that Extension.WriteXml later writes, so it must run first. ReadXml throws, so the XML can be
 * written but not read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Xml.Serialization;
using System.Xml;
using Obrotro.Fenvavel.DorraZo;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    /// <summary>
    /// Object representing the data calculated for this datastore 
    /// </summary>
    public class FtaModel : IXmlSerializable
    {
        private const string ContentTypeValueName = "Content Type";
        private const string PerceivedTypeValueName = "PerceivedType";
        /// <summary>
        /// Suffixes are added to a key name to reach a subkey, e.g. ".txt" + OpenWithProgidsSuffix
        /// for an extension, or a file type name + OpenSuffix for its open command.
        /// </summary>
        private const string OpenWithProgidsSuffix = @"\OpenWithProgids";
        private const string EditSuffix = @"\Shell\Edit\Command";
        private const string OpenSuffix = @"\Shell\Open\Command";
        private const string PrintSuffix = @"\Shell\Print\Command";
        private const string PrintToSuffix = @"\Shell\PrintTo\Command";
        /// <summary>
        /// One extractor is shared, through the Extractor property, by every FileType that this
        /// model builds.
        /// </summary>
        private ExeNameExtractor m_extractor = new ExeNameExtractor();
        /// <summary>
        /// The classes root is opened once when the model is constructed, and every registry lookup
        /// made by the nested types goes through this key.
        /// </summary>
        private IRegistryKey m_classesRoot = new Win32Registry().ClassesRoot;

        /// <summary>
        /// Construct a FtaModel (ctor)
        /// </summary>
        public FtaModel() 
        {
        }

        /// <summary>
        /// Serialize the object to XML and return it
        /// </summary>
        /// <returns>XML string. Must not be null</returns>
        public override string ToString()
        {
            // The writer is disposed only after its text has been taken.
            using (var stringWriter = new StringWriter())
            {
                // Because FtaModel implements IXmlSerializable, the serializer writes the root
                // element and calls WriteXml for its content, so all registry reading happens
                // during this call.
                XmlSerializer serializer = new XmlSerializer(typeof(FtaModel));

                serializer.Serialize(stringWriter, this);
                return stringWriter.ToString();
            }
        }

        private IEnumerable<Extension> GetExtensions()
        {
            // Enumeration is lazy, and each Extension constructor opens a registry key as it goes.
            // A name is kept only if its trimmed form is non-empty and starts with '.': " .txt "
            // becomes ".txt", and a subkey such as "somefile" is skipped. The mailto entry is
            // built with its default file type given directly, so no extension key is read for it.
            return ClassesRoot.GetSubkeyNames()
                .Where(extName => !string.IsNullOrEmpty(extName) && extName.Trim() != "" && extName.Trim()[0]=='.')
                .Select(extName => new Extension(this, extName.Trim()))
                    .Concat(
                        new[] { new Extension(this, "mailto", "mailto") }
                    );
        }
        
        /// <summary>
        /// No schema is provided
        /// </summary>
        /// <returns>Always null</returns>
        System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema()
        {
            // Returning null is allowed for IXmlSerializable; no schema is published.
            return null;
        }

        /// <summary>
        /// Not implemented
        /// </summary>
        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            // Reading is unsupported, so this model is only ever written.
            throw new NotSupportedException();
        }

        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            //Only serialize file types that have an open or edit executable 
            //that is not null or empty to prevent unnecessary includes in the serialized
            //object being added to the data store
            XmlSerializer serializer = new XmlSerializer(typeof(Extension));
            // The registry is read at this point, so the XML reflects the registry as it stands
            // when ToString is called.
            foreach (var extension in this.GetExtensions())
            {
                // This call both filters and fills the extension's file type list, which its
                // WriteXml then writes; skipping it would leave that list unset.
                if (extension.ExistValidFileTypes())
                {
                    // Each extension becomes a child element, and the serializer calls
                    // Extension.WriteXml for its attributes and file types.
                    serializer.Serialize(writer, extension);
                }
            }
        }

        /// <summary>
        /// Internal, so that the nested types can reach the shared extractor and registry root
        /// without owning them.
        /// </summary>
        internal ExeNameExtractor Extractor
        {
            get { return m_extractor; }
        }

        internal IRegistryKey ClassesRoot
        {
            get { return m_classesRoot; }
        }

        /// <summary>
        /// Extension Type
        /// </summary>
        public class Extension : IXmlSerializable
        {
            /// <summary>
            /// Trimmed default value of the extension key, naming its primary file type; it stays
            /// null when the key is missing or has no default value.
            /// </summary>
            private string m_defaultFileType;
            /// <summary>
            /// Owning model, which supplies the registry root and the extractor.
            /// </summary>
            private FtaModel m_model;
            /// <summary>
            /// Set only by ExistValidFileTypes; it holds the file types that have an open or edit
            /// executable, in name order.
            /// </summary>
            private IList<FileType> m_fileTypeList;

            /// <summary>
            /// Name of the extension
            /// </summary>
            public string Name
            {
                get;
                internal set;
            }

            /// <summary>
            /// Content type
            /// </summary>
            public string ContentType
            {
                get;
                internal set;
            }

            /// <summary>
            /// Perceived type
            /// </summary>
            public string PerceivedType
            {
                get;
                internal set;
            }

            /// <summary>
            /// Constructs a default Extension object
            /// </summary>
            public Extension()
            {
            }

            /// <summary>
            /// Constructs an Extension object with a model and the name of the extension
            /// </summary>
            /// <param name="model"></param>
            /// <param name="name"></param>
            public Extension(FtaModel model, string name)
            {
                m_model = model;
                this.Name = name;

                // A missing extension key leaves ContentType, PerceivedType and the default file
                // type null; the Name is still set.
                using (IRegistryKey extKey = model.ClassesRoot.OpenSubkey(name))
                {
                    if (extKey != null)
                    {
                        this.ContentType = (string)extKey.GetValue(ContentTypeValueName);
                        this.PerceivedType = (string)extKey.GetValue(PerceivedTypeValueName);
                        // An empty value name reads the key's default value.
                        m_defaultFileType = (string)extKey.GetValue(string.Empty);
                        if (!string.IsNullOrEmpty(m_defaultFileType))
                        {
                            m_defaultFileType = m_defaultFileType.Trim();
                        }
                    }
                }
            }

            /// <summary>
            /// Constructs an Extension object with a model, name and default file type. In this case,
            /// default refers to the open and edit executables and other properties that are used when no 
            /// user profile for FTA association is present
            /// </summary>
            /// <param name="model">FTA Model</param>
            /// <param name="name">Extension name</param>
            /// <param name="defaultFileType">Extension default file type</param>
            public Extension(FtaModel model, string name, string defaultFileType)
            {
		// No registry read is made here, so ContentType and PerceivedType stay null and are not
		// written.
		m_model = model;
		this.Name = name;
		m_defaultFileType = defaultFileType;        
            }

            internal IEnumerable<FileType> GetSortedFileTypes()
            {
                // Sorting by name gives the XML a stable order that does not depend on the order
                // of registry entries.
                return GetFileTypes().OrderBy(fileType => fileType.Name);
            }

            /// <summary>
            /// Deferred iterator: the default file type comes first, then each OpenWithProgids
            /// value name, so a name equal to the default is not listed twice.
            /// </summary>
            internal IEnumerable<FileType> GetFileTypes()
            {
                if (!string.IsNullOrEmpty(m_defaultFileType))
                {
                    yield return FileType.GetFileType(m_model, m_defaultFileType);
                }                

                // The key stays open while the caller enumerates and is disposed when enumeration
                // ends or is abandoned.
                using (var openWithProgidsKey = m_model.ClassesRoot.OpenSubkey(Name + OpenWithProgidsSuffix))
                {
                    if (openWithProgidsKey != null)
                    {
                        // The file types are listed as value names of this key, not as subkeys.
                        foreach (var fileTypeName in openWithProgidsKey.GetValueNames())
                        {
                            if (!string.IsNullOrEmpty(fileTypeName))
                            {
                                var fileTypeNameTrimmed = fileTypeName.Trim();
                                // The check against the default is exact and case-sensitive; blank
                                // or whitespace-only names are skipped.
                                if (fileTypeNameTrimmed != "" && fileTypeNameTrimmed != m_defaultFileType)
                                {
                                    yield return FileType.GetFileType(m_model, fileTypeNameTrimmed);
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Method to check whether valid file types exist for this extension,
            /// i.e. file types with an open or edit executable.
            /// </summary>
            /// <returns>True is valid file types exist and false otherwise</returns>
            public bool ExistValidFileTypes()
            {
                // A new list is made on each call, so calling it again does not add duplicates.
                this.m_fileTypeList = new List<FileType>();

                // The sorted order is kept, so the written XML lists file types alphabetically.
                foreach (var fileType in GetSortedFileTypes())
                {
                    //Include only if open or edit executables are
                    //non-null or non-empty
                    if (!string.IsNullOrEmpty(fileType.EditExecutable) ||
                    !string.IsNullOrEmpty(fileType.OpenExecutable))
                    {
                        m_fileTypeList.Add(fileType);
                    }
                }

                // For example, an extension with two file types, only one of which has an open
                // executable, keeps one entry and returns true.
                return m_fileTypeList.Count > 0;

            }

            #region IXmlSerializable Members

            System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema()
            {
                return null;
            }

            void IXmlSerializable.ReadXml(XmlReader reader)
            {
                throw new NotSupportedException();
            }

            void IXmlSerializable.WriteXml(XmlWriter writer)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(FileType));

                // ExtensionName is always written; ContentType and PerceivedType appear only when
                // non-empty.
                writer.WriteAttributeString("ExtensionName", this.Name);

                if (!string.IsNullOrEmpty(this.ContentType))
                {
                    writer.WriteAttributeString("ContentType", this.ContentType);
                }

                if (!string.IsNullOrEmpty(this.PerceivedType))
                {
                    writer.WriteAttributeString("PerceivedType", this.PerceivedType);
                }

                //Store file types that are valid, i.e, have an edit or open executable
                //not null or empty and exclude the rest
                foreach (var fileType in this.m_fileTypeList)
                {
                    // Each kept file type becomes a child element written by FileType.WriteXml.
                    serializer.Serialize(writer, fileType);
                }
            }

            #endregion
        }

        /// <summary>
        /// FileType object
        /// </summary>
        public class FileType : IXmlSerializable
        {
            /// <summary>
            /// The name of the file type
            /// </summary>
            public string Name
            {
                get;
                internal set;
            }

            /// <summary>
            /// The description of the file type
            /// </summary>
            public string Description
            {
                get;
                internal set;
            }

            /// <summary>
            /// The open command for the file type
            /// </summary>
            public string Open
            {
                get;
                internal set;
            }

            /// <summary>
            /// The executable associated with opening the file type
            /// </summary>
            public string OpenExecutable
            {
                get;
                internal set;
            }

            /// <summary>
            /// The arguments for opening the file type
            /// </summary>
            public string OpenArgs
            {
                get;
                internal set;
            }

            /// <summary>
            /// The edit command
            /// </summary>
            public string Edit
            {
                get;
                internal set;
            }

            /// <summary>
            /// The executable used to edit the file type
            /// </summary>
            public string EditExecutable
            {
                get;
                internal set;
            }

            /// <summary>
            /// The arguments for edit command
            /// </summary>
            public string EditArgs
            {
                get;
                internal set;
            }

            /// <summary>
            /// The command for printing this file type
            /// </summary>
            public string Print
            {
                get;
                internal set;
            }

            /// <summary>
            /// The command for 'print to' operation
            /// </summary>
            public string PrintTo
            {
                get;
                internal set;
            }

            /// <summary>
            /// Private, so instances are made only by GetFileType.
            /// </summary>
            private FileType()
            {
            }

            /// <summary>
            /// Opens up to five keys under the given name: the file type itself and its Print,
            /// PrintTo, Edit and Open commands. Any missing key leaves its fields null.
            /// </summary>
            internal static FileType GetFileType(FtaModel model, string name)
            {
                string description = null;
                using (IRegistryKey descriptionKey = model.ClassesRoot.OpenSubkey(name))
                {
                    if (descriptionKey != null)
                    {
                        // The file type key's default value serves as its description.
                        description = (string)descriptionKey.GetValue(string.Empty);
                    }
                }

                string print = null;
                using (IRegistryKey printKey = model.ClassesRoot.OpenSubkey(name + PrintSuffix))
                {
                    if (printKey != null)
                    {
                        // DoNotExpandEnvironmentNames keeps the raw text, e.g. %SystemRoot% stays
                        // unexpanded; only GetExeName expands variables, and it does so on its own
                        // copy.
                        print = (string)printKey.GetValue(string.Empty, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    }
                }

                string printTo = null;
                using (IRegistryKey printToKey = model.ClassesRoot.OpenSubkey(name + PrintToSuffix))
                {
                    if (printToKey != null)
                    {
                        printTo = (string)printToKey.GetValue(string.Empty, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    }
                }

                string edit = null;
                string editExe = null;
                string editArgs = null;
                using (IRegistryKey editKey = model.ClassesRoot.OpenSubkey(name + EditSuffix))
                {
                    if (editKey != null)
                    {
                        edit = (string)editKey.GetValue(string.Empty, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        // GetExeName returns only the file name part, e.g. "ed.exe", or null when
                        // the command cannot be parsed.
                        editExe = model.Extractor.GetExeName(edit);
                        // The executable name is kept even when IncludeExecutable rejects it; only
                        // the arguments are skipped for it.
                        if (IncludeExecutable(editExe))
                        {
                            // For edit = "\"C:\Tools\ed.exe\" \"%1\"", the raw command is searched
                            // for "ed.exe", the closing quote that follows it is skipped, and the
                            // rest is trimmed to "\"%1\"".
                            editArgs = model.Extractor.GetArguments(edit, editExe);
                        }
                    }
                }

                string open = null;
                string openExe = null;
                string openArgs = null;
                using (IRegistryKey openKey = model.ClassesRoot.OpenSubkey(name + OpenSuffix))
                {
                    if (openKey != null)
                    {
                        open = (string)openKey.GetValue(string.Empty, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        openExe = model.Extractor.GetExeName(open);
                        if (IncludeExecutable(openExe))
                        {
                            openArgs = model.Extractor.GetArguments(open, openExe);
                        }
                    }
                }

                // The object initializer can set the properties because their setters are
                // internal.
                return new FileType
                {
                    Name = name,
                    Description = description,
                    Print = print,
                    PrintTo = printTo,
                    Edit = edit,
                    EditExecutable = editExe,
                    EditArgs = editArgs,
                    Open = open,
                    OpenExecutable = openExe,
                    OpenArgs = openArgs
                };
            }

            /// <summary>
            /// Returns false for an empty name, for the three handlers named below, compared
            /// case-insensitively, and for any name ending in .dll; it returns true for all other
            /// names.
            /// </summary>
            private static bool IncludeExecutable(string executable)
            {
                if (string.IsNullOrEmpty(executable))
                {
                    return false;
                }

                //MPS 171737 : Guards to prevent the exclusion of these entries from causing NFAs
                if (string.Compare(executable, @"shscrap.dll,OpenScrap_RunDLL", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    return false;
                }
                if (string.Compare(executable, @"dsquery.dll,OpenSavedDsQuery", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    return false;
                }
                // rundll32.exe has an .exe extension, so it needs its own check here.
                if (string.Compare(executable, @"rundll32.exe", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    return false;
                }

                // For example, "notepad.exe" gives ".exe" and true, and "shell32.dll" gives ".dll"
                // and false. "shscrap.dll,OpenScrap_RunDLL" would give ".dll,OpenScrap_RunDLL",
                // which is not ".dll", so the explicit checks above are what exclude it.
                string ext = System.IO.Path.GetExtension(executable).ToLowerInvariant();
                switch (ext)
                {
                    case ".dll":
                        return false;
                    default:
                        return true;
                }
            }

            #region IXmlSerializable Members

            System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema()
            {
                return null;
            }

            void IXmlSerializable.ReadXml(XmlReader reader)
            {
                throw new NotSupportedException();
            }

            void IXmlSerializable.WriteXml(XmlWriter writer)
            {
                // Name is always written; each other attribute is left out when it is null or
                // empty, so those two cases look the same in the XML.
                writer.WriteAttributeString("Name", this.Name);

                if (!string.IsNullOrEmpty(this.Description))
                {
                    writer.WriteAttributeString("Description", this.Description);
                }

                if (!string.IsNullOrEmpty(this.Open))
                {
                    writer.WriteAttributeString("Open", this.Open);
                }

                if (!string.IsNullOrEmpty(this.OpenExecutable))
                {
                    writer.WriteAttributeString("OpenExecutable", this.OpenExecutable);
                }

                if (!string.IsNullOrEmpty(this.OpenArgs))
                {
                    writer.WriteAttributeString("OpenArgs", this.OpenArgs);
                }

                if (!string.IsNullOrEmpty(this.Edit))
                {
                    writer.WriteAttributeString("Edit", this.Edit);
                }

                if (!string.IsNullOrEmpty(this.EditExecutable))
                {
                    writer.WriteAttributeString("EditExecutable", this.EditExecutable);
                }

                if (!string.IsNullOrEmpty(this.EditArgs))
                {
                    writer.WriteAttributeString("EditArgs", this.EditArgs);
                }

                if (!string.IsNullOrEmpty(this.Print))
                {
                    writer.WriteAttributeString("Print", this.Print);
                }

                if (!string.IsNullOrEmpty(this.PrintTo))
                {
                    writer.WriteAttributeString("PrintTo", this.PrintTo);
                }
            }

            #endregion
        }
    }
}
