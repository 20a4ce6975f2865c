/*
 * Builds a text report of the machine's configuration and writes it to a file named by application
 * settings. Main first fills a category → WMI class → property names dictionary from
 * GetConfPC.xml. It then runs one WMI "select *" query per class and appends "Class.Property :
 * value" lines to the shared static data list. Fixed sections follow: system directory, Windows
 * Update history, current Windows identity, loaded assemblies and OS version. Each step catches
 * its own exceptions and appends an error line instead of stopping, so the report is still written
 * when parts fail; if writing the file fails, the report is echoed to the console.
 */
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.Text;
using System.Xml;
using System;
using GetConfPC.Tools;
using WUApiLib;

namespace GetConfPC
{
    /// <summary>
    /// Both static fields are created in Main and are also written by SetInfosInDictionary, so they
    /// must exist before that call.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Dictionnaire des clés à récupérer
        /// </summary>
        static Dictionary<string, Dictionary<string, List<string>>> lstInformationsARecuperer;

        /// <summary>
        /// Informations récupérées
        /// </summary>
        static List<string> data;

        /// <summary>
        /// Builds the whole report in memory in a fixed order; nothing reaches disk until every
        /// section has been attempted.
        /// </summary>
        static void Main(string[] args)
        {
            Console.WriteLine("Analyse en cours, veuillez patienter...");

            // Instanciation du dictionnaire des clés à récupérer
            lstInformationsARecuperer = new Dictionary<string, Dictionary<string, List<string>>>();

            // instancation des informations récupérées
            data = new List<string>();

            // Remplissage du dictionnaire des clés à récupérer
            SetInfosInDictionary();

            // On parcours la liste des informations à récupérer
            foreach (KeyValuePair<string, Dictionary<string, List<string>>> aKind in lstInformationsARecuperer)
            {
                // Outer guard per category: an error not caught deeper, such as a searcher failing
                // to build, adds one error line and the loop moves on to the next category.
                try
                {
                    // On ajoute une ligne d'espacement
                    data.Add("");
                    data.Add("-----------------------------");
                    data.Add(aKind.Key);
                    data.Add("-----------------------------");
                    data.Add("");

                    // Pour chaque catégorie, on parcours les classes
                    foreach (KeyValuePair<string, List<string>> aClass in aKind.Value)
                    {
                        // On ajoute un différenciateur
                        data.Add("----------");

                        // On instancie un reader management pour récupérer la classe
                        ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from " + aClass.Key);
                        // A failed query for one class, for instance an unknown class name in the
                        // XML, lands here, so only that class gets an error line and the other
                        // classes still run.
                        try
                        {
                            // Get des informations
                            ManagementObjectCollection collection = searcher.Get();

                            // Pour chaque information récupérée
                            foreach (ManagementObject managementObject in collection)
                            {
                                // On récupère les propriétés
                                if (managementObject.Properties.Count > 0)
                                {
                                    foreach (PropertyData property in managementObject.Properties)
                                    {
                                        // Per-property guard: a value that cannot be read or cast
                                        // adds an error line, and the loop continues with the next
                                        // property.
                                        try
                                        {
                                            // si la liste des propriétés est vide, on récupère toutes les propriétés, sinon on le spécifie le nom de la propriété
                                            if (aClass.Value.Count.Equals(0) || aClass.Value.Contains(property.Name))
                                            {
                                                StringBuilder line = new StringBuilder();

                                                // on récupère le nom
                                                line.Append(aClass.Key + "." + property.Name);
                                                line.Append(" : ");

                                                // Null values and values whose text is empty produce
                                                // no line at all, because the continue below skips
                                                // the Add; such properties are absent from the
                                                // report rather than printed as "Class.Prop : ".
                                                if (property.Value != null && property.Value.ToString() != "")
                                                {
                                                    // Dispatches on the runtime type name: string and
                                                    // ushort arrays are expanded item by item, and every
                                                    // other type, including other array types, goes
                                                    // through ToString.
                                                    switch (property.Value.GetType().ToString())
                                                    {
                                                        case "System.String[]":
                                                            string[] lstProperty = (string[])property.Value;
                                                            for (int i = 0; i < lstProperty.Length; i++)
                                                            {
                                                                // Each element is followed by a space, so {"a", "b"}
                                                                // prints as "a b " with a trailing space.
                                                                line.Append(lstProperty[i] + " ");
                                                            }
                                                            break;
                                                        case "System.UInt16[]":

                                                            ushort[] lstUInt16Property = (ushort[])property.Value;
                                                            for (int i = 0; i < lstUInt16Property.Length; i++)
                                                            {
                                                                // Numbers are appended the same way: {3, 4} becomes
                                                                // "3 4 ".
                                                                line.Append(lstUInt16Property[i] + " ");
                                                            }
                                                            break;
                                                        default:
                                                            line.Append(property.Value.ToString());
                                                            break;
                                                    }
                                                }
                                                else
                                                {
                                                    continue;
                                                }

                                                data.Add(line.ToString());
                                            }
                                        }
                                        catch (Exception exP)
                                        {
                                            data.Add("Impossible de récupérer une propriété : " + exP.Message);
                                        }
                                    }

                                    // On ajoute un différenciateur
                                    if (collection.Count > 1)
                                    {
                                        data.Add("----------");
                                    }
                                }
                            }
                        }
                        catch (Exception exV)
                        {
                            data.Add("Impossible de récupérer une valeur : " + exV.Message);
                        }
                    }
                }
                catch (Exception exK)
                {
                    data.Add("Impossible de récupérer une clé : " + exK.Message);
                }
            }

            // The sections below do not depend on the XML file; each has its own header and its
            // own try/catch.
            data.Add("");
            data.Add("-----------------------------");
            data.Add("Autres informations");
            data.Add("-----------------------------");
            data.Add("");

            try
            {
                // Répertoire System
                data.Add("Répertoire System : " + Environment.SystemDirectory);
            }
            catch (Exception ex)
            {
                data.Add("Impossible de récupérer le répertoire System : " + ex.Message);
            }

            // On ajoute un différenciateur
            data.Add("----------");
            data.Add("Correctif(s) : ");
            
            try
            {
                // Liste des derniers correctifs installés
                // http://msdn.microsoft.com/en-us/library/bb773475(v=VS.85).aspx

                Type objectType = Type.GetTypeFromCLSID(new Guid("4CB43D7F-7EEE-4906-8698-60DA1C38F2FE"));                // https://msdn.microsoft.com/en-us/library/windows/desktop/aa387106(v=vs.85).aspx
                // Creates the COM object registered under the CLSID above and casts it to
                // UpdateSession; if that fails, the outer catch adds a single error line and no
                // updates are listed.
                UpdateSession updateSession = (UpdateSession)Activator.CreateInstance(objectType);                        // https://msdn.microsoft.com/en-us/library/windows/desktop/aa387291(v=vs.85).aspx
                updateSession.CreateUpdateSearcher();        //https://msdn.microsoft.com/en-us/library/windows/desktop/aa386526(v=vs.85).aspx
                // Reads up to 100 history entries, starting at index 0, with an empty criteria
                // string; the returned collection's Count bounds the loop.
                IUpdateHistoryEntryCollection updateHistoryEntryCollection = updateSession.QueryHistory(string.Empty, 0, 100);        //https://msdn.microsoft.com/en-us/library/windows/desktop/aa386914(v=vs.85).aspx
                for (int i = 0; i < updateHistoryEntryCollection.Count; i++)
                {
                    // Per-entry guard: one unreadable entry adds an error line without stopping
                    // the remaining entries.
                    try
                    {
                        // Entries without a title are skipped, and so are entries whose date
                        // converts to OLE Automation value 0.
                        if (!string.IsNullOrEmpty(updateHistoryEntryCollection[i].Title))
                        {
                            if (updateHistoryEntryCollection[i].Date.ToOADate() != 0)
                            {
                                // In this custom format, "/" and ":" are replaced by the current
                                // culture's date and time separators, so the printed text can
                                // differ between machines.
                                data.Add("      - " + updateHistoryEntryCollection[i].Title + " (installé le " + updateHistoryEntryCollection[i].Date.ToString("dd/MM/yyyy HH:mm") + ")");
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        data.Add("Impossible de récupérer un correctif : " + exc.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                data.Add("Impossible de récupérer les correctifs : " + ex.Message);
            }

            // On ajoute un différenciateur
            data.Add("----------");
            data.Add("Infos du DetectorComputerName : ");

            // The properties are read one after another; if one throws, for example on a null
            // Owner or User, the lines already added stay and one error line follows.
            try
            {

                data.Add("      - Name : " + WindowsIdentity.GetCurrent().Name.Replace("\\", "/"));
                data.Add("      - AuthenticationType : " + WindowsIdentity.GetCurrent().AuthenticationType);
                data.Add("      - Groups : " + WindowsIdentity.GetCurrent().Groups.ToString());
                data.Add("      - ImpersonationLevel : " + WindowsIdentity.GetCurrent().ImpersonationLevel.ToString());
                data.Add("      - IsAuthenticated : " + WindowsIdentity.GetCurrent().IsAuthenticated.ToString());
                data.Add("      - IsSystem : " + WindowsIdentity.GetCurrent().IsSystem.ToString());
                data.Add("      - Owner : " + WindowsIdentity.GetCurrent().Owner.ToString());
                data.Add("      - User : " + WindowsIdentity.GetCurrent().User.ToString());
            }
            catch (Exception ex)
            {
                data.Add("Impossible de récupérer les infos du DetectorComputerName : " + ex.Message);
            }

            // On ajoute un différenciateur
            data.Add("----------");
            data.Add("Infos du DetectorLoadedAssemblies : ");

            // The try wraps the whole loop, so one failing assembly ends the listing, while the
            // assemblies already listed remain in the report.
            try
            {

                // On parcourt tous les Assemblies du domaine courant.
                foreach (System.Reflection.Assembly curAssembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // System.Management is left out; every other assembly loaded in the current
                    // domain at this point is listed.
                    if (!curAssembly.GetName().Name.Equals("System.Management"))
                    {
                        LoadedAssemblies aLoadedAssemblies = new LoadedAssemblies();
                        aLoadedAssemblies.Name = curAssembly.GetName().Name;
                        aLoadedAssemblies.CodeBase = curAssembly.GetName().CodeBase;
                        aLoadedAssemblies.MajorVersion = curAssembly.GetName().Version.Major.ToString();
                        aLoadedAssemblies.MinorVersion = curAssembly.GetName().Version.Minor.ToString();
                        aLoadedAssemblies.RevisionVersion = curAssembly.GetName().Version.Revision.ToString();
                        // MajorRevision and MinorRevision are the high and low 16 bits of
                        // Revision: for version 1.2.3.65541, Revision is 65541, MajorRevision is 1
                        // and MinorRevision is 5.
                        aLoadedAssemblies.MajorRevisionVersion = curAssembly.GetName().Version.MajorRevision.ToString();
                        aLoadedAssemblies.MinorRevisionVersion = curAssembly.GetName().Version.MinorRevision.ToString();

                        // Fields are joined with slashes as name, code base, major, minor,
                        // revision, major revision, minor revision; for version 1.2.3.65541 the
                        // tail reads 1/2/65541/1/5, and the build number is not among the fields.
                        data.Add("      - " + aLoadedAssemblies.Name + "/" + aLoadedAssemblies.CodeBase + "/" + aLoadedAssemblies.MajorVersion + "/" + aLoadedAssemblies.MinorVersion + "/" + aLoadedAssemblies.RevisionVersion + "/" + aLoadedAssemblies.MajorRevisionVersion + "/" + aLoadedAssemblies.MinorRevisionVersion);
                    }
                }
            }
            catch (Exception ex)
            {
                data.Add("Erreur lors de la récupération des LoadedAssemblies : " + ex.Message);
            }

            // On ajoute un différenciateur
            data.Add("----------");
            data.Add("Infos du DetectorWindowsVersion : ");

            try
            {
                OperatingSystem os = Environment.OSVersion;

                data.Add("      - Plateform : " + os.Platform.ToString());
                data.Add("      - ServicePack : " + os.ServicePack);
                data.Add("      - MajorVersion : " + os.Version.Major.ToString());
                data.Add("      - MinorVersion : " + os.Version.Minor.ToString());
                data.Add("      - RevisionVersion : " + os.Version.Revision.ToString());
                data.Add("      - MajorRevisionVersion : " + os.Version.MajorRevision.ToString());
                data.Add("      - MinorRevisionVersion : " + os.Version.MinorRevision.ToString());

            }
            catch (Exception ex)
            {
                data.Add("Erreur lors de la récupération des infos du DetectorWindowsVersion : " + ex.Message);
            }
            
            // The directory is created only when the setting is non-empty and the folder is
            // missing; with an empty or absent setting, the file name alone is used and is
            // resolved against the working directory.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["OutputDirectory"]) && !Directory.Exists(ConfigurationManager.AppSettings["OutputDirectory"]))
            {
                Directory.CreateDirectory(ConfigurationManager.AppSettings["OutputDirectory"]);
            }

            // On essaie d'écrire dans le fichier
            try
            {
                // The two settings are joined with no separator, so OutputDirectory must end with
                // a path separator for the file to land inside it; an existing file with that name
                // is overwritten.
                File.WriteAllLines(ConfigurationManager.AppSettings["OutputDirectory"] + ConfigurationManager.AppSettings["OutputFile"], data.ToArray());
            }
            catch (Exception ex)
            {
                // The error is appended first so that it also appears as the last line of the
                // echoed report.
                data.Add("Impossible d'écrire dans le fichier de résultat : " + ex.Message);

                Console.WriteLine("Impossible d'écrire dans le fichier de résultat : " + ex.Message);
                foreach (string line in data)
                {
                    Console.WriteLine(line);
                }
                // Waits for Enter only on this failure path, which keeps the console open so the
                // echoed report can be read.
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Récupération des informations à récupérer depuis le fichier XML
        /// </summary>
        private static void SetInfosInDictionary()
        {
            // curKind and curClass hold the category and item most recently read, and text nodes
            // are filed under them, so property names must follow their item and items must follow
            // their category.
            string curKind = string.Empty;
            string curClass = string.Empty;
            // Keeps the flag of the last item read, so text nodes under an example item are
            // ignored until the next item element.
            bool isExample = false;

            XmlTextReader textReader = null;
            try
            {
                // The file name is relative, so it is looked up in the current working directory;
                // if opening fails, the dictionary stays empty and Main writes only the fixed
                // sections.
                textReader = new XmlTextReader(File.OpenRead("GetConfPC.xml"));
            }
            catch (Exception ex)
            {
                data.Add("Erreur lors de la récupération du fichier GetConfPC.xml : " + ex.Message);
            }

            if (textReader != null)
            {
                while (textReader.Read())
                {
                    // Each node is handled in its own try, so a malformed node adds an error line
                    // and reading continues with the next node.
                    try
                    {
                        switch (textReader.NodeType)
                        {
                            case XmlNodeType.Element:
                                if (textReader.Name.Equals("category"))
                                {
                                    // On an element, the first MoveToNextAttribute moves to its
                                    // first attribute, whose value is taken as the category name.
                                    textReader.MoveToNextAttribute();
                                    // Consecutive category elements with the same name merge into
                                    // one entry; a name that reappears after a different category
                                    // makes Add throw after curKind has already switched, so the
                                    // items that follow join the earlier entry.
                                    if (!textReader.Value.Equals(curKind))
                                    {
                                        curKind = textReader.Value;
                                        lstInformationsARecuperer.Add(curKind, new Dictionary<string, List<string>>());
                                    }
                                }
                                else if (textReader.Name.Equals("item"))
                                {
                                    // Attribute order matters: the first attribute must parse as a
                                    // bool (true marks an example item, which is skipped) and the
                                    // second is the WMI class name. If parsing fails, isExample
                                    // and curClass keep their previous values, so the text that
                                    // follows goes to the previous item.
                                    textReader.MoveToNextAttribute();
                                    isExample = bool.Parse(textReader.Value);
                                    textReader.MoveToNextAttribute();
                                    curClass = textReader.Value;

                                    if (!isExample)
                                    {
                                        // A class listed twice in one category makes Add throw;
                                        // the error is logged, and the property names that follow
                                        // are appended to the existing list.
                                        lstInformationsARecuperer[curKind].Add(curClass, new List<string>());
                                    }
                                }
                                break;
                            // Text content becomes a property name of the current class;
                            // whitespace between elements comes back as a different node type and
                            // is not added, and text seen before any item fails the lookup and is
                            // logged as an error.
                            case XmlNodeType.Text:
                                if (!isExample)
                                {
                                    lstInformationsARecuperer[curKind][curClass].Add(textReader.Value);
                                }
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        data.Add("Erreur lors de la récupération d'une ligne du fichier GetConfPC.xml : " + ex.Message);
                    }
                }
            }
        }
    }
}
