/*
 * Scans C and header sources for log message enumerations, assigns every module and message a
 * numeric identifier, and regenerates the log parameter headers, iTool configuration sections and
 * an XML message list from the result. Main parses options, then FindAllLogMessages walks each
 * source folder, where ExtractLogMessageTypes hands every typedef to ExtractLogMessageEnums and
 * AddLogMessage, collecting CLogModule objects in Modules and then the combined IDs in Messages.
 * The update steps only read those static fields, so FindAllLogMessages must run first; it also
 * sets Dir_Parameters, Device_Id and Firmware_Version. Each header update moves the old file to a
 * versioned backup, carries its user text into the new file through Params, and restores the old
 * file when nothing after the include guard changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;

using Mono.Options;
using Utilities;

namespace LogPreprocessor
{
    /// <summary>
    /// Everything is static, so the methods communicate only through the fields declared at the end
    /// of the class and depend on the call order in Main.
    /// </summary>
    class Program
    {
        #region---------- Scan for Log Message ID Enumerations ----------

        /// <summary>
        /// Returns the process exit code: 0 after a full run or when help is shown, and 1 when an
        /// option fails to parse or any step throws; when ParseCommandLine stops the run, the code
        /// it left in Dos_Errorlevel is returned.
        /// </summary>
        private static int Main(String[] args)
        {
            try
            {
                // The assembly banner is printed before option parsing, so it also appears above
                // the help text and any parse error.
                Console.WriteLine(CReflection.GetInfo(Assembly.GetExecutingAssembly()));
                if (!ParseCommandLine(args))
                    return Dos_Errorlevel;

                // The scan must come first, because every later step reads Modules, Messages,
                // Dir_Parameters or the device data that it fills in.
                FindAllLogMessages();
                // Each header update starts by resetting Params, so these two can run in either
                // order without one file's user text leaking into the other.
                UpdatePrivateParameters();
                UpdatePublicParameters();
                UpdateItoolIni();
                UpdateMacXml();

                return 0;
            }
            catch (Exception exc)
            {
                // Files already rewritten by earlier steps are not restored here; the stack trace
                // is added only in verbose mode.
                Console.Error.WriteLine("\r\nError: {0}", exc.Message);
                if (Opt_Verbose)
                    Console.Error.WriteLine("Stack Trace:\r\n{0}\r\n", exc.StackTrace);
                return 1;
            }
        }

        /// <summary>
        /// Extract the Log Message ID type enumerations.
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        private static bool AddLogMessage(Match m)
        {
            // Group 1 is the member name and group 3 the optional explicit decimal value. Values
            // follow C enum counting: with NextEnumValue reset to 0 by the caller, members "A, B =
            // 5, C" get 0, 5 and 6, because an explicit value also moves the counter to one past
            // it.
            string sId = m.Groups[1].Value;

            // A value above 65535 makes Convert.ToUInt16 throw, and a member name already present
            // in the module makes the SortedList add inside AddMessage throw; both end the run
            // through the handler in Main.
            if (m.Groups[3].Length > 0)
                Module.AddMessage(sId, Convert.ToUInt16(m.Groups[3].Value));
            else
                Module.AddMessage(sId);

            // ForEachMatchedText stops early only when a callback returns true, so returning false
            // visits every member in the enum body.
            return false;        // keep scanning
        }

        /// <summary>
        /// Read after the guard define in the two parameter files and return true if they differ.
        /// This will not notice differences before the guard define line or commented sections.
        /// </summary>
        /// <returns></returns>
        private static bool CompareFilesForRelevantChangesAfter(string path, string alternate, string regex)
        {
            // Returns true when the two files differ from the first line matching regex onward.
            // Text above that line, such as the header with its generation time, is ignored, so
            // regenerating unchanged content compares equal.
            StreamReader reader;
            string pre, post;

            reader = new StreamReader(path);
            // Both readers are cut the same way; a file without any matching line reduces to just
            // "\r\n", so two such files count as equal.
            pre = DiscardBeforeRegex(reader, regex) + "\r\n" + reader.ReadToEnd();
            reader.Close();

            reader = new StreamReader(alternate);
            post = DiscardBeforeRegex(reader, regex) + "\r\n" + reader.ReadToEnd();
            reader.Close();

            return pre.CompareTo(post) != 0;
        }

        /// <summary>
        ///<para>Scan the file and return the lines at and after the regex match.</para>
        ///<para>Lines before the regex match are ignored. StreamReader will be at the end-of-file if no match is found.</para>
        /// </summary>
        /// <returns>Empty String is returned if no match is found.</returns>
        private static string DiscardBeforeRegex(StreamReader reader, string regex)
        {
            // The matching line is consumed and returned, leaving the reader on the line after it;
            // callers that ignore the return value therefore drop the guard line itself.
            while (!reader.EndOfStream)
            {
                String line = reader.ReadLine();

                if (Regex.Match(line, regex).Success)
                    return line;
            }

            // Reached only after the whole stream was read, so any further read on this reader
            // yields nothing.
            return "";
        }

        /// <summary>
        /// Extract the Log Message ID type enumerations.
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        private static bool ExtractLogMessageEnums(Match m)
        {
            // Group 2 is the module name: the lazy \w+? leaves an optional "_LOG" to group 3, so
            // both MODULE_HELLO_LOG_MESSAGE_ID_TYPE and MODULE_HELLO_MESSAGE_ID_TYPE map to the
            // module "MODULE_HELLO".
            string sModuleId = m.Groups[2].Value;

            // A module declared again, in this or another file, reuses its CLogModule, so its
            // members go into the same enumeration table.
            if (Modules.ContainsKey(sModuleId))
                Module = Modules[sModuleId];
            else
            {
                Module = new CLogModule(sModuleId);
                Modules.Add(sModuleId, Module);
            }

            // Numbering restarts at 0 for every typedef body, as a C enum without explicit values
            // does; Module stays set so AddLogMessage, which receives only a Match, knows where to
            // add.
            Module.NextEnumValue = 0;
            // Group 1 is the text between the braces. The member pattern needs a line break before
            // each name, so a member is found only when it starts its own line.
            CFile.ForEachMatchedText(m.Groups[1].Value, RE_LOG_MESSAGE_ENUM, new ScanString(AddLogMessage));

            return false;        // keep scanning
        }

        /// <summary>
        /// Called for every file under a source folder; files not ending in .c or .h are skipped
        /// before being opened.
        /// </summary>
        private static bool ExtractLogMessageTypes(string sFile)
        {
            if (!IsSourceFile(sFile))
                return false;

            // The folder of any scanned source whose path contains "log_prm.h", ignoring case,
            // becomes the output folder for both headers; a later match in the walk replaces an
            // earlier one.
            if (sFile.ToLower().Contains(FILE_PUBLIC_PARAMETERS.ToLower()))
                Dir_Parameters = Path.GetDirectoryName(sFile);

            StreamReader reader = new StreamReader(sFile);
            string text = reader.ReadToEnd();
            reader.Close();
            int countOfModules = Modules.Count;
            // The whole file is searched for enum typedefs first and then for the product data
            // array, so one file can supply both.
            CFile.ForEachMatchedText(text, RE_LOG_MESSAGE_TYPE, new ScanString(ExtractLogMessageEnums));
            CFile.ForEachMatchedText(text, RE_PRODUCT_INFO, new ScanString(ExtractProductInfo));
            // A file is listed only when it created at least one new module; the heading is
            // printed when the module count after this file is exactly one.
            if (Opt_Verbose && Modules.Count > countOfModules)
            {
                if (Modules.Count == 1)
                    Console.WriteLine("\nMessages found in the following files:");
                Console.WriteLine("  {0}", sFile);
            }

            return false;        // keep scanning
        }

        /// <summary>
        /// Group 1 is the product array initializer. Every device type is tested without stopping,
        /// so when several appear the one with the highest index in DEVICE_TYPES decides Device_Id.
        /// </summary>
        private static bool ExtractProductInfo(Match m)
        {
            string text = m.Groups[1].Value;

            for (int i = 0; i < DEVICE_TYPES.Count(); i++)
            {
                if (text.Contains(DEVICE_TYPES[i]))
                {
                    Device_Id = i;

                    // Takes the first brace group of three decimal numbers, e.g. "{ 2, 10, 7 }"
                    // gives "2.10.7"; each number must fit in a byte, or Convert.ToByte throws and
                    // the run ends.
                    Match pack = Regex.Match(text, @"\{\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*\}", RegexOptions.Singleline);
                    if (pack.Success)
                    {
                        Firmware_Version = String.Format("{0}.{1}.{2}", Convert.ToByte(pack.Groups[1].Value), Convert.ToByte(pack.Groups[2].Value), Convert.ToByte(pack.Groups[3].Value));
                    }
                }
            }

            return false;        // keep scanning
        }

        /// <summary>
        /// Convert the filename to the expected guard define format.<br />
        ///   Example:<br />
        ///   Log_prm.h becomes ^\s*#\s*define\s+LOG_PRM_H_
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        private static String FilenameToGuardRegex(String filename)
        {
            // Example: "Log_prv.h" gives ^\s*#\s*define\s+LOG_PRV_H_. This is the same name the
            // writers use for the guard, so a generated file's guard is found again on the next
            // run; the pattern is not anchored at the end, so longer names starting with it also
            // match.
            return @"^\s*#\s*define\s+" + filename.Replace('.', '_').ToUpper() + "_";
        }

        private static void FindAllLogMessages()
        {
            Dos_Errorlevel = 2;         // set errorlevel as if failure so no makefiles run until we're done
            if (Opt_SourceDir == null)
                Opt_SourceDir = DEFAULT_SOURCE_DIRECTORY;
            // Folders are separated by semicolons; empty or missing entries are passed over
            // because ForEachFile checks Directory.Exists first.
            string[] sSourceDirs = Opt_SourceDir.Split(';');
            Device_Id = -1;
            Firmware_Version = "0.0.0";

            Modules = new SortedList<string, CLogModule>();      // clear out the old ones

            foreach (string sDir in sSourceDirs)
                CFile.ForEachFile(sDir, new ScanFile(ExtractLogMessageTypes));

            // syncronize Module IDs with the SortedList index after scanning
            for (UInt16 i = 0; i < Modules.Count; i++)
                Modules.ElementAt(i).Value.Id = i;

            Messages = new SortedList<UInt16, string>();

            foreach (CLogModule module in Modules.Values)
                foreach (UInt16 nEnumId in module.EnumValues)
                {
                    // ID = (module ID << 9) + enum value + 1; module 2 with value 3 gives 1024 + 4
                    // = 1028 (0x0404). The +1 leaves index 0 of each block unused, and values up
                    // to 510 stay inside the module's 0x1FF index bits.
                    UInt16 nMessageId = module.GetMessageId(nEnumId);
                    // Text is the module name, an underscore and the member name, e.g.
                    // "MODULE_HELLO_START".
                    string sMessage = module.GetMessageText(nEnumId);

                    // When two members share a numeric value, GetEnumText returns the first name
                    // for both, so the second yields identical text and is reported and skipped
                    // here instead of reaching Messages.Add with a repeated key.
                    if (Messages.Values.Contains(sMessage))
                        Console.Error.WriteLine("Warning: The module \"{0}\" contains more than one message with the same text \"{1}\". One was dropped.", module.Name, sMessage);
                    else
                        Messages.Add(nMessageId, sMessage);
                }

            // Counts are printed before the placeholder module below is added.
            Console.WriteLine("\nFound {0} Log messages declared for {1} modules.", Messages.Count, Modules.Count);

            // With no modules found, one placeholder gives the generated module enum and severity
            // table a single entry; it is added after IDs and messages were built, so it keeps ID
            // 0 and has no messages.
            if (Modules.Count == 0)
                Modules.Add(MODULE_DUMMY, new CLogModule(MODULE_DUMMY));

            // Both header updates combine Dir_Parameters with the file names, so the run stops
            // here when the scan never passed the public header.
            if (Dir_Parameters == null)
                throw new Exception(String.Format("Unable to find the \"{0}\" file in the project source code.", FILE_PUBLIC_PARAMETERS));

            if (Opt_Verbose)
                Console.WriteLine("Directory for parameter files: '{0}'", Dir_Parameters);
        }

        /// <summary>
        /// Requires a path separator followed by a name ending in .c or .h in either case, e.g.
        /// "src\log.C" matches while "src\log.cpp" does not.
        /// </summary>
        private static bool IsSourceFile(string sFile)
        {
            return Regex.Match(sFile, RE_SOURCE_FILE).Success;
        }

        /// <summary>
        /// Returns false when the run should stop: Dos_Errorlevel is 1 after a parse error and
        /// stays 0 for help or unexpected arguments. Options ending in "=" take a value; each flag
        /// option becomes true when its callback receives a non-null value.
        /// </summary>
        private static bool ParseCommandLine(string[] args)
        {
            Dos_Errorlevel = 0;         // set new errorlevel as if success so no other makefiles cancel
            OptionSet p = new OptionSet() {
  { "b|backup",       "Backup original parameter files if present.",  v => Opt_Backup = (v != null) },
  { "?|h|help",       "Show this help and exit.",  v => Opt_Show_Help = (v != null) },
  { "m|mac=",         "Specify the {PATH} for the MAC XML file.",  v => Opt_Mac = v },
  { "s|src=",         "Specify the {PATH} to the source folder(s).\nMultiple folders are separated by semi-colons.",  v => Opt_SourceDir = v },
  { "i|iTool=",       "Specify the {PATH} to the iTool configuration\nfile. The path can contain wildcards.",  v => Opt_Itool = v },
  { "v|verbose",      "Show verbose output.",  v => Opt_Verbose = (v != null) }
};

            List<string> extra;
            try
            {
                // Arguments the set does not recognise are returned in extra rather than raising
                // an error; an exception here, such as a value option given without its value,
                // prints the help and the message.
                extra = p.Parse(args);
            }
            catch (Exception e)
            {
                ShowHelp(p);
                Dos_Errorlevel = 1;
                Console.Error.WriteLine(e.Message);
                return false;
            }

            // check for bogus params then print help if asked for
            if (Opt_Show_Help || extra.Count > 0)
            {
                ShowHelp(p);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Read the existing module parameters to catch any area severity filter edits.
        /// </summary>
        /// <remarks>
        /// MODULE_NAME has the highest priority. Parse the module name from the end of the filter line, then parse the flags.
        /// 
        ///    "^\s*\(LOG_SEVERITY_FILTER_TYPE\)\((LOG_ALLOW_NONE|LOG_ALLOW_INFO|LOG_ALLOW_EXCEPTION|LOG_ALLOW_EVENT|LOG_ALLOW_ERROR|LOG_ALLOW_ALL|[| ]+)+\)\s*,?\s*//\s*(MODULE_\w+)\s*$"
        ///    "^\s*\(LOG_SEVERITY_FILTER_TYPE\)\(((LOG_ALLOW_NONE|LOG_ALLOW_INFO|LOG_ALLOW_EXCEPTION|LOG_ALLOW_EVENT|LOG_ALLOW_ERROR|LOG_ALLOW_ALL|[| ]+)+)\)\s*,?\s*//\s*(MODULE_\w+)\s*$"
        /// </remarks>
        /// <param name="path"></param>
        private static void ReadPrivateParameterFile(string path)
        {
            // The steps must run in this order: skip to the guard, take the user text up to the
            // Automated Parameters marker, then scan only the generated part for filter rows.
            // Without the marker the user text step reads to the end, so no rows are parsed and
            // every module keeps the defaults from its constructor.
            StreamReader reader = new StreamReader(path);

            // discard everything until the guard is found
            DiscardBeforeRegex(reader, FilenameToGuardRegex(FILE_PRIVATE_PARAMETERS));

            // catch any user specific code
            ReadUserSpecificCode(reader);

            // search for log severity filter lines
            const string regex = @"^\s*\(LOG_SEVERITY_FILTER_TYPE\)\(((LOG_ALLOW_NONE|LOG_ALLOW_INFO|LOG_ALLOW_EXCEPTION|LOG_ALLOW_EVENT|LOG_ALLOW_ERROR|LOG_ALLOW_ALL|[| ]+)+)\)\s*,?\s*//\s*(MODULE_\w+)\s*$";

            while (!reader.EndOfStream)
            {
                // Group 1 holds the flag expression and group 3 the module name from the trailing
                // comment; e.g. "(LOG_SEVERITY_FILTER_TYPE)(LOG_ALLOW_INFO | LOG_ALLOW_ERROR),
                // // MODULE_HELLO" gives "LOG_ALLOW_INFO | LOG_ALLOW_ERROR" and "MODULE_HELLO".
                // Padding spaces inside the parentheses are accepted by the [| ]+ alternative.
                Match pack = Regex.Match(reader.ReadLine(), regex);
                if (pack.Success)
                {
                    string enables = pack.Groups[1].Value;
                    string moduleName = pack.Groups[3].Value;

                    // Rows naming modules no longer found in the sources are ignored.
                    if (Modules.ContainsKey(moduleName))
                    {
                        CLogModule module = Modules[moduleName];
                        module.AllowNone = true;
                        // LOG_ALLOW_ALL is checked first and, when present, no other flag on that
                        // row is read.
                        if (enables.Contains("LOG_ALLOW_ALL"))
                            module.AllowAll = true;
                        else if (!enables.Contains("LOG_ALLOW_NONE"))       // stay at defaults if it's LOG_ALLOW_NONE
                        {
                            // in order of increasing LOG_MESSAGE_SEVERITY_TYPE bit significance
                            if (enables.Contains("LOG_ALLOW_INFO"))
                                module.AllowInfo = true;
                            // Each flag is found by substring anywhere in the expression,
                            // independently of the others.
                            if (enables.Contains("LOG_ALLOW_EXCEPTION"))
                                module.AllowException = true;
                            if (enables.Contains("LOG_ALLOW_EVENT"))
                                module.AllowEvent = true;
                            if (enables.Contains("LOG_ALLOW_ERROR"))
                                module.AllowError = true;
                        }
                    }
                }
            }

            reader.Close();
        }

        /// <summary>
        /// Only the user text is carried over from the public header; everything after the marker
        /// is regenerated from the scan.
        /// </summary>
        private static void ReadPublicParameterFile(string path)
        {
            StreamReader reader = new StreamReader(path);

            // discard everything until the guard is found
            DiscardBeforeRegex(reader, FilenameToGuardRegex(FILE_PUBLIC_PARAMETERS));

            // catch any user specific code
            ReadUserSpecificCode(reader);

            reader.Close();
        }

        /// <summary>
        /// Catch any user specific code, stopping at the generated code marker.
        /// </summary>
        private static void ReadUserSpecificCode(StreamReader reader)
        {
            // Params is rebuilt from the lines after the guard up to but not including the marker,
            // each ending in "\r\n", so writing it back reproduces that block exactly.
            Params = "";

            while (!reader.EndOfStream)
            {
                string line = reader.ReadLine();

                // Matches the heading written by SectionHeaderString, e.g. "//  --- Automated
                // Parameters" followed by 90 dashes; at least ten trailing dashes are required.
                if (Regex.Match(line, @"^\s*//\s*--+\s*" + SECTION_AUTOMATED_PARAMETERS + @"\s*-{10,}$").Success)
                    return;

                Params += line + "\r\n";
            }

            // fall back to default text if no marker was found
            Params = STRING_DEFAULT_USER_PARAMS;
        }

        private static string SectionHeaderString(string section_name)
        {
            // The dash count is 110 minus the name length, 90 for "Automated Parameters"; a name
            // longer than 110 characters makes the string constructor throw.
            return String.Format(STRING_SECTION_HEADING, section_name, new string('-', 110 - section_name.Length));
        }

        private static void ShowHelp(OptionSet options)
        {
            // The executable's file name fills {0} in the usage text.
            String appName = Assembly.GetExecutingAssembly().ManifestModule.Name;
            Console.WriteLine(STRING_HELP, appName);
            options.WriteOptionDescriptions(Console.Out);
        }

        /// <summary>
        /// Replace the Log Message enumeration section of each iTool configuration file.
        /// Other sections are left alone.
        /// </summary>
        private static void UpdateItoolIni()
        {
            // The section is located by this exact line, with no trimming or case folding.
            const string STRING_ENUM = "name=enum_log_module_message_id";

            if (Opt_Itool == null)
                return;

            // FindFiles returns null when the pattern has no folder part, so a bare wildcard
            // updates nothing.
            string[] files = CFile.FindFiles(Opt_Itool);
            if (files == null)
                return;

            foreach (string file in files)
            {
                // The original is moved to a free versioned name such as "tool.1.ini", and the new
                // file is written at the original path while reading from that backup.
                string sBackup = CFile.Backup(file);
                StreamWriter writer = new StreamWriter(file);
                StreamReader reader = new StreamReader(sBackup);

                String line = "";

                // Copies lines up to and including the marker line; without a marker the whole
                // file is copied.
                while (!reader.EndOfStream && line != STRING_ENUM)
                {
                    line = reader.ReadLine();
                    writer.WriteLine(line);
                }

                // End of input after the copy is taken to mean the marker was not found, so a new
                // [enum] header and the marker line are appended first.
                if (reader.EndOfStream)
                {
                    writer.WriteLine();
                    writer.WriteLine("[enum]                                           ;Log Message enumeration");
                    writer.WriteLine(STRING_ENUM);
                }

                // One line per message in ascending ID order, e.g. "item=1028,MODULE_HELLO_START",
                // closed by "[end]".
                foreach (KeyValuePair<UInt16, string> entry in Messages)
                    writer.WriteLine("item={0},{1}", entry.Key, entry.Value);
                writer.WriteLine("[end]");

                // need to strip out old enumerations
                if (!reader.EndOfStream)
                {
                    while (!reader.EndOfStream)
                    {
                        line = reader.ReadLine();
                        if (line == "[end]")
                            break;
                    }
                }

                while (!reader.EndOfStream)
                    writer.WriteLine(reader.ReadLine());

                // Both streams must be closed before the files are compared, moved or deleted.
                writer.Close();
                reader.Close();

                // check if file changed
                bool bFileChanged = true;
                if (File.Exists(sBackup))
                {
                    // Comparison starts at FILTER_OUT_NON_ENUMERATION. If nothing changed, the
                    // original is moved back so the file is left as it was; otherwise the backup
                    // is deleted unless backups were requested.
                    if (CompareFilesForRelevantChangesAfter(file, sBackup, FILTER_OUT_NON_ENUMERATION))
                    {
                        if (!Opt_Backup)
                            File.Delete(sBackup);
                    }
                    else
                    {
                        File.Delete(file);
                        File.Move(sBackup, file);
                        bFileChanged = false;
                    }
                }

                if (Opt_Verbose)
                {
                    if (bFileChanged)
                        Console.WriteLine("Updated iTool \"{0}\" configuration file.", file);
                    else
                        Console.WriteLine("No updates to iTool \"{0}\" configuration file are necessary.", file);
                }

            } // for each file
        }

        /// <summary>
        /// Generate a xml file in Peltaren MAC format. Not to be confused with MAC addresses.
        /// The file is named after the most recent '.out' file in the output folder.
        /// </summary>
        private static void UpdateMacXml()
        {
            // Output goes to the -m folder when it exists, else to "exe" under the current folder;
            // the newest ".out" file there names the XML file.
            string directory = "";

            if ((Opt_Mac != null) && Directory.Exists(Opt_Mac))
                directory = Opt_Mac;
            else if (Directory.Exists(DEFAULT_OUTPUT_DIRECTORY))
                directory = DEFAULT_OUTPUT_DIRECTORY;

            if (directory.Length > 0)
            {
                // find the most recent '.out' file
                string newestFile = "";
                DateTime newestDateTime = DateTime.MinValue;
                foreach (string file in Directory.GetFiles(directory, "*.out"))
                {
                    DateTime newDateTime = File.GetLastWriteTime(file);
                    // Only a strictly newer time replaces the choice, so among equal times the
                    // first listed file is kept.
                    if (newestDateTime < newDateTime)
                    {
                        newestFile = file;
                        newestDateTime = newDateTime;
                    }
                }

                // With no ".out" file nothing is written and no message is shown.
                if (newestFile.Length > 0)
                {
                    // Example: "app.out" with Device_Id 1 becomes "app_HMI_Messages.xml"; without
                    // product data it becomes "app_Messages.xml".
                    newestFile = Path.GetFileNameWithoutExtension(newestFile);
                    if (Device_Id >= 0)
                    {
                        newestFile += "_";
                        newestFile += DEVICE_NAMES[Device_Id];
                    }
                    newestFile += "_Messages.xml";

                    WriteMacXmlFile(Path.Combine(directory, newestFile));
                }
            }
            else
                Console.WriteLine("Cannot find the folder for the MAC configuration file.");
        }

        private static void UpdatePrivateParameters()
        {
            // The private header is written next to the public one found during the scan.
            string path = Path.Combine(Dir_Parameters, FILE_PRIVATE_PARAMETERS);
            string bak = "";

            // reset just in case UpdatePublicParameters was run first
            Params = STRING_DEFAULT_USER_PARAMS;

            // catch any user specific code and module severity filters by reading the original file
            if (File.Exists(path))
            {
                // beat the read-only flag without data loss
                File.SetAttributes(path, FileAttributes.Normal);

                // The old file is read before it is renamed, because the filter flags and Params
                // must be captured before the new file is written at the same path.
                ReadPrivateParameterFile(path);
                // GetBackupPath picks the first free name of the form "Log_prv.N.h", counting N
                // from 1.
                bak = CFile.GetBackupPath(path);
                File.Move(path, bak);
            }

            // write the new file
            WritePrivateParameterFile(path);

            // check if file changed
            bool bFileChanged = true;
            // bak stays "" when there was no old file, which File.Exists treats as missing, so a
            // first run always counts as an update.
            if (File.Exists(bak))
            {
                // Only text from the include guard onward is compared, so a new generation time
                // alone still restores the old file.
                if (CompareFilesForRelevantChangesAfter(path, bak, FilenameToGuardRegex(FILE_PRIVATE_PARAMETERS)))
                {
                    if (!Opt_Backup)
                        File.Delete(bak);
                }
                else
                {
                    File.Delete(path);
                    File.Move(bak, path);
                    bFileChanged = false;
                }
            }

            if (Opt_Verbose)
            {
                if (bFileChanged)
                    Console.WriteLine("Updated \"{0}\".", FILE_PRIVATE_PARAMETERS);
                else
                    Console.WriteLine("No updates to \"{0}\" are necessary.", FILE_PRIVATE_PARAMETERS);
            }
        }

        private static void UpdatePublicParameters()
        {
            // Same sequence as the private header, except that only Params is carried over from
            // the old file.
            string path = Path.Combine(Dir_Parameters, FILE_PUBLIC_PARAMETERS);
            string bak = "";

            // reset just in case UpdatePrivateParameters was run first
            Params = STRING_DEFAULT_USER_PARAMS;

            // catch any user specific code by reading the original file
            if (File.Exists(path))
            {
                // beat the read-only flag without data loss
                File.SetAttributes(path, FileAttributes.Normal);

                ReadPublicParameterFile(path);
                bak = CFile.GetBackupPath(path);
                File.Move(path, bak);
            }

            // write the new file
            WritePublicParameterFile(path);

            // check if file changed
            bool bFileChanged = true;
            if (File.Exists(bak))
            {
                if (CompareFilesForRelevantChangesAfter(path, bak, FilenameToGuardRegex(FILE_PUBLIC_PARAMETERS)))
                {
                    if (!Opt_Backup)
                        File.Delete(bak);
                }
                else
                {
                    File.Delete(path);
                    File.Move(bak, path);
                    bFileChanged = false;
                }
            }

            if (Opt_Verbose)
            {
                if (bFileChanged)
                    Console.WriteLine("Updated \"{0}\".", FILE_PUBLIC_PARAMETERS);
                else
                    Console.WriteLine("No updates to \"{0}\" are necessary.", FILE_PUBLIC_PARAMETERS);
            }
        }

        private static void WriteMacXmlFile(string path)
        {
            // The document is DebugInformation holding one Device with name and id attributes, a
            // FirmwareVersion and one DebugInfo per message; the DebugInfo elements sit inside
            // Device because Device is closed only at the end.
            using (XmlTextWriter writer = new XmlTextWriter(new StreamWriter(path)))
            {
                writer.Formatting = Formatting.Indented;
                writer.Indentation = 4;

                writer.WriteStartDocument();
                writer.WriteStartElement("DebugInformation");

                writer.WriteStartElement("Device");
                // Device_Id is -1 when no product data was found, which gives the name "UNKNOWN"
                // and the id "-1".
                if ((0 <= Device_Id) && (Device_Id <= DEVICE_NAMES.Count()))
                    writer.WriteAttributeString("name", "NUCLEUS_" + DEVICE_NAMES[Device_Id]);
                else
                    writer.WriteAttributeString("name", "UNKNOWN");
                writer.WriteAttributeString("id", Device_Id.ToString());

                writer.WriteStartElement("FirmwareVersion");
                writer.WriteString(Firmware_Version);
                writer.WriteEndElement();

                foreach (KeyValuePair<UInt16, string> entry in Messages)
                {
                    writer.WriteStartElement("DebugInfo");

                    writer.WriteStartElement("Id");
                    // IDs are written as four hex digits, e.g. 1028 as "0x0404".
                    writer.WriteString(String.Format("0x{0:X04}", entry.Key));
                    writer.WriteEndElement();

                    writer.WriteStartElement("Message");
                    writer.WriteString(entry.Value);
                    writer.WriteEndElement();

                    writer.WriteEndElement();
                }

                // These two calls close Device and then DebugInformation.
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Close();
            }
        }

        /// <summary>
        /// Log_prv.h
        /// </summary>
        /// <param name="path"></param>
        private static void WritePrivateParameterFile(string path)
        {
            // The header is filled with "private", the current time, the assembly banner and the
            // executable name.
            StreamWriter writer = new StreamWriter(path);

            Assembly assembly = Assembly.GetExecutingAssembly();
            writer.Write(STRING_DOXYGEN_FILE_DESCRIPTION, "private", DateTime.Now, CReflection.GetInfo(assembly), assembly.ManifestModule.Name);

            // "Log_prv.h" becomes "LOG_PRV_H_", the name FilenameToGuardRegex looks for on the
            // next run.
            String file_guard = FILE_PRIVATE_PARAMETERS.Replace('.', '_').ToUpper() + '_';
            writer.Write(STRING_FILE_GUARD_BEGIN, file_guard);

            // user specific code (started in UpdatePrivateParameters)
            writer.Write(Params);

            // Module severity filters
            writer.Write(SectionHeaderString(SECTION_AUTOMATED_PARAMETERS));
            writer.Write(STRING_SEVERITY_FILTERS_BEGIN, assembly.ManifestModule.Name);
            // Rows are written in Modules order, the order that gave module IDs, so row n is the
            // filter for module ID n.
            foreach (CLogModule module in Modules.Values)
            {
                string sValue;
                // A module with AllowNone set gets the NONE row; this is checked before any other
                // flag.
                if (module.AllowNone)
                    sValue = STRING_SEVERITY_FILTER_NONE;
                else
                {
                    // Each flag keeps a fixed-width column, blank when absent, and " | " appears
                    // only between two present flags. Info and Error alone give "LOG_ALLOW_INFO",
                    // then 3 + 19 + 3 + 15 spaces, then " | LOG_ALLOW_ERROR".
                    sValue = module.AllowInfo ? "LOG_ALLOW_INFO" : "              ";
                    bool bSeparator = module.AllowInfo;
                    sValue += (module.AllowException && bSeparator) ? " | " : "   ";
                    sValue += module.AllowException ? "LOG_ALLOW_EXCEPTION" : "                   ";
                    bSeparator |= module.AllowException;
                    sValue += (module.AllowEvent && bSeparator) ? " | " : "   ";
                    sValue += module.AllowEvent ? "LOG_ALLOW_EVENT" : "               ";
                    bSeparator |= module.AllowEvent;
                    sValue += (module.AllowError && bSeparator) ? " | " : "   ";
                    sValue += module.AllowError ? "LOG_ALLOW_ERROR" : "               ";
                }
                // The last row gets a space instead of a comma; keys equal module names, so
                // IndexOfKey finds each row's position.
                String sComma = ((Modules.IndexOfKey(module.Name) == (Modules.Count - 1)) ? " " : ",");
                // The trailing "// MODULE_..." comment is what ReadPrivateParameterFile uses to
                // match a row to its module.
                writer.Write(STRING_SEVERITY_FILTER_TYPICAL, sValue, sComma, module.Name);
            }
            writer.Write(STRING_SEVERITY_FILTERS_END);

            writer.Write(STRING_FILE_GUARD_END, file_guard);

            writer.Close();
        }

        /// <summary>
        /// Log_prm.h
        /// </summary>
        /// <param name="path"></param>
        private static void WritePublicParameterFile(string path)
        {
            StreamWriter writer = new StreamWriter(path);

            Assembly assembly = Assembly.GetExecutingAssembly();
            writer.Write(STRING_DOXYGEN_FILE_DESCRIPTION, "public", DateTime.Now, CReflection.GetInfo(assembly), assembly.ManifestModule.Name);

            String file_guard = FILE_PUBLIC_PARAMETERS.Replace('.', '_').ToUpper() + '_';
            writer.Write(STRING_FILE_GUARD_BEGIN, file_guard);

            // user specific code (started in UpdatePublicParameters)
            writer.Write(Params);

            // section: Modules
            writer.Write(SectionHeaderString(SECTION_AUTOMATED_PARAMETERS));
            // start (alignment = 8)
            writer.Write(STRING_MODULE_ID_BEGIN, assembly.ManifestModule.Name);
            // data (alignment = 8)
            int maxNameSize = STRING_MODULE_ID_FINAL.Length;
            // The name column is as wide as the longest module name or "NUMBER_OF_MODULES",
            // whichever is longer, so every "=" lines up.
            foreach (string moduleName in Modules.Keys)
                if (moduleName.Length > maxNameSize)
                    maxNameSize = moduleName.Length;
            // count follows the same sorted order as the Id values set after the scan, so the
            // written numbers equal the module IDs.
            UInt16 count = 0;
            foreach (string moduleName in Modules.Keys)
            {
                // Each entry is name, padding, " = ", the ID, a comma, padding to four characters
                // and the ID in hex; MODULE_HELLO with ID 3 and width 17 gets 5 spaces and "3,
                // // 0x03".
                writer.Write(STRING_ENUMERATED_DATA8, moduleName, new String(' ', maxNameSize - moduleName.Length), count, new String(' ', 4 - count.ToString().Length));
                count++;
            }
            // end (alignment = 8)
            writer.Write(STRING_MODULE_ID_END, STRING_MODULE_ID_FINAL, new String(' ', maxNameSize - STRING_MODULE_ID_FINAL.Length), count);

            // section: Messages
            // start (alignment = 8)
            writer.Write(STRING_MODULE_MESSAGES_BEGIN, assembly.ManifestModule.Name);
            // data (alignment = 6)
            maxNameSize = STRING_MODULE_MESSAGES_FINAL.Length;
            // Message names are padded to the longest name or "MODULE_LOG_INVALID_MESSAGE",
            // whichever is longer.
            foreach (string messageName in Messages.Values)
                if (messageName.Length > maxNameSize)
                    maxNameSize = messageName.Length;
            // Entries come in ascending ID order from the SortedList; decimal IDs are padded to
            // six characters and repeated as four hex digits.
            foreach (KeyValuePair<UInt16, string> entry in Messages)
                writer.Write(STRING_ENUMERATED_DATA16, entry.Value, new String(' ', maxNameSize - entry.Value.Length), entry.Key, new String(' ', 6 - entry.Key.ToString().Length));
            // end (alignment = 8)
            writer.Write(STRING_MODULE_MESSAGES_END, STRING_MODULE_MESSAGES_FINAL, new String(' ', maxNameSize - STRING_MODULE_MESSAGES_FINAL.Length));

            writer.Write(STRING_FILE_GUARD_END, file_guard);

            writer.Close();
        }

        #endregion

        #region---------- Main ----------

        /// <summary>
        /// Both default folders are relative to the current folder, so the tool must run from the
        /// project folder.
        /// </summary>
        private const string DEFAULT_OUTPUT_DIRECTORY = "exe";
        private const string DEFAULT_SOURCE_DIRECTORY = "source";
        private const string FILE_PRIVATE_PARAMETERS = "Log_prv.h";
        private const string FILE_PUBLIC_PARAMETERS = "Log_prm.h";
        /// <summary>
        /// Matches the first non-empty line whose first character is not ';', so leading empty
        /// lines and ';' lines of an iTool file are not compared.
        /// </summary>
        private const string FILTER_OUT_NON_ENUMERATION = @"^\s*[^;].*$";

        /// <summary>
        /// For Normalized device data support in MAC
        /// </summary>
        private static readonly string[] DEVICE_NAMES = { "ACU", "HMI", "MCU", "EXP_ACU", "EXP_HMI" };
        /// <summary>
        /// Parallel to DEVICE_NAMES: the index of the matched device type becomes Device_Id and
        /// selects the name used in the XML file name and device attribute.
        /// </summary>
        private static readonly string[] DEVICE_TYPES = {   "API019_DEVICE_ACU",
                                                            "API019_DEVICE_HMI",
                                                            "API019_DEVICE_MCU",
                                                            "API019_DEVICE_EXPANSION_ACU",
                                                            "API019_DEVICE_EXPANSION_HMI" };

        /// <summary>
        /// -1 means no product data was found.
        /// </summary>
        private static int Device_Id;
        private static string Dir_Parameters;
        /// <summary>
        /// Exit code returned by Main when ParseCommandLine stops the run.
        /// </summary>
        private static int Dos_Errorlevel;
        private static string Firmware_Version;
        /// <summary>
        /// User text carried from an old header into its regenerated version; each header update
        /// resets it first.
        /// </summary>
        private static String Params;
        /// <summary>
        /// Message text keyed by 16-bit message ID.
        /// </summary>
        private static SortedList<UInt16, string> Messages;
        /// <summary>
        /// The module whose enum body is being scanned; set by ExtractLogMessageEnums so
        /// AddLogMessage can reach it.
        /// </summary>
        private static CLogModule Module;
        private static SortedList<String, CLogModule> Modules;         // keyed by module name

        private const string MODULE_DUMMY = "MODULE_DUMMY";

        #region---------- Command line option variables ----------
        /// <summary>
        /// When set, backups of changed files are kept; otherwise they are deleted after the
        /// update.
        /// </summary>
        private static bool Opt_Backup;
        private static string Opt_Itool;
        private static string Opt_Mac;
        private static bool Opt_Show_Help = false;
        private static string Opt_SourceDir;
        private static bool Opt_Verbose = false;
        #endregion

        /// <summary>
        /// A member is a line break, optional whitespace, then at least three capitals, digits or
        /// underscores, with an optional "= number" whose digits land in group 3; lowercase names
        /// and names shorter than three characters are not matched.
        /// </summary>
        private const string RE_LOG_MESSAGE_ENUM = @"[\n\r]+\s*([A-Z0-9_]{3,})(\s*=\s*(\d+))?";
        /// <summary>
        /// Matches a whole "typedef enum { ... } MODULE_..._MESSAGE_ID_TYPE;" declaration, with the
        /// body in group 1.
        /// </summary>
        private const string RE_LOG_MESSAGE_TYPE = @"typedef\s+enum[^\{]*\{([^\}]*)\}\s*(MODULE_\w+?)(_LOG)?_MESSAGE_ID_TYPE\s*;";
        /// <summary>
        /// The lazy body stops at the first '}' followed by optional space and ';', so inner brace
        /// groups such as a version triple stay inside group 1.
        /// </summary>
        private const string RE_PRODUCT_INFO = @"(?s)API019_PROJECT_DATA_TYPE\s+\w+\s*\[[^\]]*\]\s*=\s*\{(.*?)\}\s*;";
        private const string RE_SOURCE_FILE = @"[\\/][^\\/]+\.[chCH]$";

        #endregion

        #region---------- Formatted Output ----------

        /// <summary>
        /// Shared by the section heading the writers emit and the marker pattern the reader looks
        /// for, so both stay in step.
        /// </summary>
        private const String SECTION_AUTOMATED_PARAMETERS = "Automated Parameters";

        /// <summary>
        /// Default user specific code when none is found in an existing file.
        /// </summary>
        private const String STRING_DEFAULT_USER_PARAMS = "\r\n\r\n// -- Insert custom paramters here, if necessary. --\r\n\r\n\r\n//=====================================================================================================================\r\n";

        /// <summary>
        /// Four column format
        /// </summary>
        private const String STRING_DOXYGEN_FILE_DESCRIPTION = @"/**
 *  @file
 *  @brief      Automatically generated {0} parameters for the Log module.
 *
 *  @details    This file was automatically generated on {1} by
 *              {2}
 *
 *              {3} attempts to preserve user settings.
 *              The user should test to make sure that changes to this file are handled as expected.
 *
 *  $Header: Program.cs 1.13 2015/10/30 11:22:11EDT Jane Q Sample (SAMPLJQ) Exp  $
 *
 *  @copyright  Copyright 2012 - $Date: 2015/10/30 11:22:11EDT $  Peltaren Corporation.  All rights reserved - CONFIDENTIAL.
 */";

        /// <summary>
        /// Four column format.<br />
        /// Alignment at 8
        /// </summary>
        private const String STRING_ENUMERATED_DATA8 = "\r\n    {0}{1} = {2},{3}// 0x{2:X02}";

        /// <summary>
        /// Four column format.<br />
        /// Alignment at 6
        /// </summary>
        private const String STRING_ENUMERATED_DATA16 = "\r\n    {0}{1} = {2},{3}// 0x{2:X04}";

        /// <summary>
        /// Single parameter of file_guard
        /// </summary>
        private const String STRING_FILE_GUARD_BEGIN = "\r\n#ifndef {0}\r\n#define {0}\r\n";

        /// <summary>
        /// Single parameter of file_guard
        /// </summary>
        private const String STRING_FILE_GUARD_END = "\r\n\r\n\r\n#endif  // {0}\r\n\r\n\r\n";

        /// <summary>
        /// Single parameter is this module's name.
        /// </summary>
        private const string STRING_HELP = @"
Setup:
  1. Install the Microsoft .NET Framework (v3.5) if it is not already installed.
  2. In the project's ""tools"" subproject, share the Log subproject
     ""d:\Data\Projects\DevTools\LogPreprocessor\Log"" as a build
     sandbox.
  3. Add the following line at the beginning of the project's build.bat file:
     The line must execute from the project folder.
       tools\Log\{0}

Usage: {0} [OPTIONS]
  Scans all project source files to update the Log_prm.h and Log_prv.h files.
  Run from the project folder, for example: C:\Data\Projects\My_Project.

Options:";

        /// <summary>
        /// Single parameter is this module's name.<br /><br />
        /// Braces must be doubled for String.Format.
        /// </summary>
        private const String STRING_MODULE_ID_BEGIN = @"

//---------------------------------------------------------------------------------------------------------------------
/**
 * Automated list of Module Identifiers for all the application modules that generate Log Messages.
 *
 * The {0} tool searches all project code for any source files that declare
 * Message Identifiers. The search looks for the pattern below where <NAME> is replaced with the
 * name of the module.
 * <pre>
 *      typedef enum
 *      {{
 *          // Log messages enumerated here...
 *      }} MODULE_<NAME>_LOG_MESSAGE_ID_TYPE;
 * </pre>
 *
 * For example, if a 'Hello' module declares the MODULE_HELLO_LOG_MESSAGE_ID_TYPE type, then the
 * LogPreprocessor.exe tool will add an enumerated value 'MODULE_HELLO' to the LOG_MODULE_ID_TYPE
 * declared below.
 */
typedef enum LOG_MODULE_ID_ENUM
{{";

        /// <summary>
        /// Parameters are STRING_MODULE_ID_FINAL, its padding and the module count.
        /// </summary>
        private const String STRING_MODULE_ID_END = "\r\n\r\n    //! Number of modules that can add Log Messages to the Message Queue.\r\n    {0}{1} = {2}\r\n}} LOG_MODULE_ID_TYPE;";       // end with the enum count to benefit from the file guard

        /// <summary>
        /// Special Log Module Identifier for the number of modules.
        /// </summary>
        private const String STRING_MODULE_ID_FINAL = "NUMBER_OF_MODULES";

        /// <summary>
        /// Single parameter is this module's name.
        /// </summary>
        private const String STRING_MODULE_MESSAGES_BEGIN = @"


//---------------------------------------------------------------------------------------------------------------------
/**
 * Automated list of unique identifiers for all application specific Log Messages from all modules.
 *
 * The {0} tool searches the code for any source files that declare log messages.
 * Every enumerated message from every module is assigned a unique identifier based on the
 * Module Identifier and the Message Identifier.
 *
 * The debugger will then display the enumeration text instead of the decimal value, making
 * viewing the Log messages much easier during debugging.
 */
typedef enum LOG_MODULE_MESSAGE_ID_ENUM
{{";

        /// <summary>
        /// Parameters are STRING_MODULE_MESSAGES_FINAL and its padding.
        /// </summary>
        private const String STRING_MODULE_MESSAGES_END = "\r\n\r\n    //! This is a purposely invalid Module/Message ID used to identify invalid Log Messages.\r\n    {0}{1} = 65535\r\n}} LOG_MODULE_MESSAGE_ID_TYPE;\r\n";

        /// <summary>
        /// Special Log Message Identifier for an invalid message.
        /// </summary>
        private const String STRING_MODULE_MESSAGES_FINAL = "MODULE_LOG_INVALID_MESSAGE";

        /// <summary>
        /// Two parameters: here's the static string name of the section and a long row of dashes to garnish the heading.<br />
        /// Length is limited to 120 characters for readability with a standard editor.
        /// </summary>
        private const String STRING_SECTION_HEADING = "//  --- {0} {1}\r\n//=====================================================================================================================\r\n";

        private const String STRING_SEVERITY_FILTER_ALL = "                                                 LOG_ALLOW_ALL          ";

        /// <summary>
        /// Row text for modules whose AllowNone is set.
        /// </summary>
        private const String STRING_SEVERITY_FILTER_NONE = "         LOG_ALLOW_NONE                                                 ";

        /// <summary>
        /// Three column format with module names.
        /// </summary>
        private const String STRING_SEVERITY_FILTER_TYPICAL = "\r\n    (LOG_SEVERITY_FILTER_TYPE)({0}){1}   // {2}";

        /// <summary>
        /// Verbose comment for files to override default severity filters.
        /// </summary>
        private const String STRING_SEVERITY_FILTERS_BEGIN = @"

//---------------------------------------------------------------------------------------------------------------------
/**
 * Automated table of severity filters to enable/disable Log Messages by Message Severity.
 *
 * The {0} tool will add entries to this table and remove entries from this table
 * to keep it synchronized with the #LOG_MODULE_ID_TYPE. The tool will attempt to preserve an
 * entry once it is present in the table.
 *
 * The #LOG_MODULE_ID_TYPE is used as an index into this table. Each row in the table represents
 * the filter for a specific application module. The application module's name must be in the
 * comment at the end for the {0} tool to know which data belongs with which
 * module.
 *
 * If the #LOG_RUN_TIME_FILTERING is ENABLED, then this table is just the initial setting and
 * these values can be changed at run-time by calling the Log__SetMessageFilter() function.
 */
static const LOG_SEVERITY_FILTER_TYPE LOG_SEVERITY_FILTERS_TABLE[] =
{{
//  (LOG_SEVERITY_FILTER_TYPE)(LOG_ALLOW_INFO | LOG_ALLOW_EXCEPTION | LOG_ALLOW_EVENT | LOG_ALLOW_ERROR),   // MODULE_NAME
//                            --------------------------------------------------------------------------";

        /// <summary>
        /// Closing brace of the severity filter table.
        /// </summary>
        private const String STRING_SEVERITY_FILTERS_END = "\r\n};\r\n";

        #endregion
    }
}
