/*
 * Each test writes its own GetConfPC.xml category list and Wmi.xml repository into a fresh
 * temporary folder, copies the built program beside them, runs it under mono, and then checks the
 * report file or the captured console. Run is the only way the tests start the program, and it
 * also sets the console field, so a test reads console only after calling Run. xUnit creates a new
 * instance for each test, so each test gets its own folder, and Dispose deletes that folder
 * afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace GetConfPC.Tests
{
    /// <summary>
    /// Lance GetConfPC.exe sous mono, comme un utilisateur, dans un dossier temporaire qui contient
    /// le GetConfPC.xml et le Wmi.xml du test, puis lit le rapport écrit.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// For a test build under bin/Debug/&lt;framework&gt;/, Parent.Name is "Debug" and the five
        /// ".." steps climb to the repository root, which gives src/GetConfPC/bin/Debug/net48; both
        /// projects must therefore be built in the same configuration.
        /// </summary>
        static readonly string programDirectory = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "../../../../../src/GetConfPC/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48"));

        /// <summary>
        /// Because this initializer runs once per instance, each test gets a new, empty folder.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory("GetConfPC").FullName;

        string console;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        string Run(string categories, string classes = "")
        {
            // Only top-level files are copied, and .xml files are skipped so that the folder's
            // GetConfPC.xml comes from the test alone; when categories is null, the file is
            // absent.
            foreach (string file in Directory.GetFiles(programDirectory).Where(f => !f.EndsWith(".xml")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            // Passing null leaves out GetConfPC.xml altogether, while "" writes an empty root
            // element with no categories.
            if (categories != null)
            {
                File.WriteAllText(Path.Combine(folder, "GetConfPC.xml"), "<GetConfPC>" + categories + "</GetConfPC>");
            }
            // The stub searcher loads Wmi.xml from the working directory, so this file is always
            // written, even when it holds no class.
            File.WriteAllText(Path.Combine(folder, "Wmi.xml"), "<repository>" + classes + "</repository>");

            // With the working directory set to the temporary folder, the relative Wmi.xml and
            // Resultats paths resolve inside it.
            ProcessStartInfo start = new ProcessStartInfo("mono", "GetConfPC.exe")
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                // Closing standard input gives any console read end-of-input at once instead of
                // blocking the test.
                process.StandardInput.Close();
                // Output is read to the end before WaitForExit, because waiting first can deadlock
                // once the pipe buffer fills.
                console = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
            string report = Path.Combine(folder, "Resultats", "GetConfPC.txt");
            // The result is null when no report file exists, for example when the program could
            // not write it.
            return File.Exists(report) ? File.ReadAllText(report) : null;
        }

        [Fact]
        public void WmiInventoryKeepsListedProperties()
        {
            // The first item is marked as an example and never appears in the report. Description
            // is empty and becomes null, so it is left out. Cache is not listed, so it is dropped.
            // The array values are joined with a trailing space each, and the BIOS item lists no
            // properties, so all of its properties are printed.
            string report = Run(
                @"<category name=""Processeur"">
                    <item example=""true"" class=""Win32_Exemple""><property>Name</property></item>
                    <item example=""false"" class=""Win32_Processor"">
                      <property>Name</property><property>Description</property><property>Roles</property><property>Caps</property>
                    </item>
                  </category>
                  <category name=""BIOS""><item example=""false"" class=""Win32_BIOS"" /></category>",
                @"<class name=""Win32_Processor"">
                    <instance>
                      <property name=""Name"">CPU 1</property>
                      <property name=""Description"" />
                      <property name=""Cache"">8</property>
                      <property name=""Roles"" type=""String[]""><value>a</value><value>b</value></property>
                      <property name=""Caps"" type=""UInt16[]""><value>1</value><value>3</value></property>
                    </instance>
                    <instance><property name=""Name"">CPU 2</property></instance>
                  </class>
                  <class name=""Win32_BIOS"">
                    <instance><property name=""Vendor"">Test</property><property name=""Version"">1.0</property></instance>
                  </class>");

            Assert.Contains(string.Join("\n",
                "-----------------------------", "Processeur", "-----------------------------", "",
                "----------",
                "Win32_Processor.Name : CPU 1",
                "Win32_Processor.Roles : a b ",
                "Win32_Processor.Caps : 1 3 ",
                "----------",
                "Win32_Processor.Name : CPU 2",
                "----------", "",
                "-----------------------------", "BIOS", "-----------------------------", "",
                "----------",
                "Win32_BIOS.Vendor : Test",
                "Win32_BIOS.Version : 1.0", ""), report);
            Assert.DoesNotContain("Win32_Exemple", report);
        }

        [Fact]
        public void WmiInventoryReportsItsErrors()
        {
            // Win32_Processor is not in this repository, so if it were queried its name would
            // appear in an error; its absence shows that the item with example="oui" is never
            // queried.
            string report = Run(
                @"<category name=""Erreurs"">
                    <item example=""false"" class=""Win32_Inconnue"" />
                    <item example=""false"" class=""Win32_BIOS"" />
                    <item example=""false"" class=""Win32_BIOS"" />
                    <item example=""oui"" class=""Win32_Processor"" />
                  </category>",
                @"<class name=""Win32_BIOS"" />");

            Assert.Contains("Impossible de récupérer une valeur : Invalid class Win32_Inconnue", report);
            Assert.Equal(2, report.Split('\n').Count(l => l.StartsWith("Erreur lors de la récupération d'une ligne du fichier GetConfPC.xml : ")));
            Assert.DoesNotContain("Win32_Processor", report);
        }

        [Fact]
        public void OtherInformationsAreReported()
        {
            // With an empty category list, only the "Autres informations" part is checked: under
            // mono the update history gives an error, and the platform reads Unix.
            string report = Run("");

            Assert.Contains("\nRépertoire System : ", report);
            Assert.Contains("Correctif(s) : \nImpossible de récupérer les correctifs : ", report);
            Assert.Contains("      - Name : " + Environment.UserName + "\n", report);
            Assert.Contains("Infos du DetectorLoadedAssemblies : \n      - ", report);
            Assert.Contains("\n      - GetConfPC/", report);
            Assert.DoesNotContain("\n      - System.Management/", report);
            Assert.Contains("Infos du DetectorWindowsVersion : \n      - Plateform : Unix\n", report);
            Assert.Contains("      - MajorVersion : ", report);
        }

        [Fact]
        public void ReportGoesToConsoleWhenItsFileCannotBeWritten()
        {
            // A directory at the report's path makes writing the report fail, so Run returns null
            // and the test checks the console instead.
            Directory.CreateDirectory(Path.Combine(folder, "Resultats", "GetConfPC.txt"));

            Run("");

            Assert.Contains("Impossible d'écrire dans le fichier de résultat : ", console);
            Assert.Contains("\nAutres informations\n", console);
        }

        [Fact]
        public void MissingGetConfPCXmlIsReported()
        {
            // Passing null leaves out GetConfPC.xml; the report still opens with that error and
            // goes on to the other information.
            string report = Run(null);

            Assert.StartsWith("Erreur lors de la récupération du fichier GetConfPC.xml : ", report);
            Assert.Contains("\nAutres informations\n", report);
        }
    }
}
