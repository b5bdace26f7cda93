/*
 * End-to-end xUnit tests for LogPreprocessor.exe. Each test builds a throwaway firmware tree
 * through Firmware, runs the tool under mono with command-line options, then checks the exit code,
 * the console text and the files the tool writes or rewrites. Firmware's seed files hold two
 * modules with known enum positions, so the expected IDs can be worked out by hand. Several tests
 * edit a generated file and run the tool a second time, to check that user changes survive
 * regeneration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace LogPreprocessor.Tests
{
    /// <summary>
    /// Runs LogPreprocessor.exe under mono in a temporary firmware project folder, as a build does.
    /// Program keeps its options in static fields, so every run is a process of its own.
    /// </summary>
    class Firmware : IDisposable
    {
        /// <summary>
        /// A GUID-named folder per instance keeps tests that run in parallel apart. Nothing exists
        /// on disk until the first Write.
        /// </summary>
        public readonly String Dir = Path.Combine(Path.GetTempPath(), "LogPreprocessorTest_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds the standard output and then the standard error of the latest Run. Each call
        /// overwrites it.
        /// </summary>
        public String Output;

        /// <summary>
        /// A project with source/log/Log_prm.h, a module in a .h with an explicit value and one in a .c.
        /// </summary>
        public Firmware(bool withParameterFile = true)
        {
            // Passing false leaves the tool without its parameter file, which
            // MissingParameterFileFails depends on.
            if (withParameterFile)
                Write("source/log/Log_prm.h", "// placeholder\r\n");
            // The two seed files differ in line endings and extension. HELLO_FAILED = 5 makes
            // HELLO_AGAIN continue at 6.
            Write("source/app/Hello.h", "typedef enum\r\n{\r\n    HELLO_STARTED,\r\n    HELLO_STOPPED,\r\n    HELLO_FAILED = 5,\r\n    HELLO_AGAIN\r\n} MODULE_HELLO_LOG_MESSAGE_ID_TYPE;\r\n");
            Write("source/bsp/Bsp.c", "typedef enum\n{\n    BSP_RESET,\n    BSP_WATCHDOG\n} MODULE_BSP_MESSAGE_ID_TYPE;\n");
        }

        public String Read(String file)
        {
            return File.ReadAllText(Path.Combine(Dir, file));
        }

        public void Write(String file, String text)
        {
            String path = Path.Combine(Dir, file);
            // Creates every missing parent folder, so nested paths work on an empty Dir.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public int Run(String args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LogPreprocessor.exe") + "\" " + args);
            // Relative paths such as "source" and "build" resolve inside the temporary project.
            info.WorkingDirectory = Dir;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                // Standard error is read asynchronously while standard output is read
                // synchronously. A full error pipe therefore cannot stall the child while the test
                // blocks on the other stream.
                System.Threading.Tasks.Task<String> error = process.StandardError.ReadToEndAsync();
                // Error text is appended after all standard output, not interleaved with it.
                Output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public void Dispose()
        {
            // The recursive delete also removes everything the tool generated, including backups
            // and XML files.
            Directory.Delete(Dir, true);
        }
    }

    public class LogPreprocessorTests
    {
        #region---------- Command Line ----------

        [Fact]
        public void HelpPrintsUsageAndMissingValueFails()
        {
            using (Firmware fw = new Firmware())
            {
                Assert.Equal(0, fw.Run("-h"));
                Assert.Contains("Peltaren Corporation", fw.Output);
                Assert.Contains("Usage: LogPreprocessor.exe [OPTIONS]", fw.Output);
                Assert.Contains("-i, --iTool=PATH", fw.Output);
                // GetInfo is called on the test assembly here, and its text must not contain a
                // Description line.
                Assert.DoesNotContain("Description:", Utilities.CReflection.GetInfo(typeof(LogPreprocessorTests).Assembly));

                // A flag without its value exits with 1 and writes no Log_prv.h.
                Assert.Equal(1, fw.Run("-s"));
                Assert.Contains("Missing required value for option '-s'", fw.Output);
                Assert.False(File.Exists(Path.Combine(fw.Dir, "source/log/Log_prv.h")));
            }
        }

        #endregion

        #region---------- Log_prm.h ----------

        [Fact]
        public void ScanWritesModuleAndMessageIdsAndKeepsUserCode()
        {
            using (Firmware fw = new Firmware())
            {
                Assert.Equal(0, fw.Run("-s source"));
                String prm = fw.Read("source/log/Log_prm.h");
                // Module IDs here put BSP at 0 and HELLO at 1.
                Assert.Matches(@"MODULE_BSP\s+= 0,", prm);
                Assert.Matches(@"MODULE_HELLO\s+= 1,", prm);
                Assert.Contains("NUMBER_OF_MODULES = 2", prm);
                Assert.Matches(@"MODULE_BSP_BSP_WATCHDOG\s+= 1,", prm);
                // A message ID is module * 256 + enum position: HELLO_STOPPED = 256 + 1 = 257,
                // HELLO_FAILED = 256 + 5 = 261, HELLO_AGAIN = 262 = 0x0106.
                Assert.Matches(@"MODULE_HELLO_HELLO_STOPPED\s+= 257,", prm);
                Assert.Matches(@"MODULE_HELLO_HELLO_FAILED\s+= 261,", prm);
                Assert.Matches(@"MODULE_HELLO_HELLO_AGAIN\s+= 262,\s+// 0x0106", prm);

                // Swaps the generated marker line for user code and adds an enum member, then runs
                // again. The user code must remain, and HELLO_LAST continues at 263.
                fw.Write("source/log/Log_prm.h", prm.Replace("// -- Insert custom paramters here, if necessary. --", "#define USER_OWN_CODE 1"));
                fw.Write("source/app/Hello.h", fw.Read("source/app/Hello.h").Replace("HELLO_AGAIN", "HELLO_AGAIN,\r\n    HELLO_LAST"));
                Assert.Equal(0, fw.Run("-s source"));
                prm = fw.Read("source/log/Log_prm.h");
                Assert.Contains("#define USER_OWN_CODE 1", prm);
                Assert.Matches(@"MODULE_HELLO_HELLO_LAST\s+= 263,", prm);
            }
        }

        #endregion

        #region---------- Log_prv.h ----------

        /// <summary>
        /// Maps each module named in a trailing comment to the flags inside its filter cast.
        /// Whitespace runs collapse to one space so layout does not affect comparisons. A repeated
        /// module keeps its last match.
        /// </summary>
        private static Dictionary<String, String> Filters(String prv)
        {
            Dictionary<String, String> filters = new Dictionary<String, String>();
            foreach (Match m in Regex.Matches(prv, @"^\s*\(LOG_SEVERITY_FILTER_TYPE\)\(([^)]*)\),?\s*//\s*(MODULE_\w+)", RegexOptions.Multiline))
                filters[m.Groups[2].Value] = Regex.Replace(m.Groups[1].Value.Trim(), @"\s+", " ");
            return filters;
        }

        private static String SetFilter(String prv, String module, String flags)
        {
            // The lookahead picks the parenthesised group directly before the module's comment.
            // The cast "(LOG_SEVERITY_FILTER_TYPE)" is followed by "(", so it is never replaced.
            // \b stops MODULE_BSP from matching a longer name.
            return Regex.Replace(prv, @"\([^()]*\)(?=,?\s*//\s*" + module + @"\b)", "(" + flags + ")");
        }

        [Fact]
        public void SeverityFiltersStartAtDefaultAndKeepUserEdits()
        {
            using (Firmware fw = new Firmware())
            {
                // A third module, so three filter lines are expected.
                fw.Write("source/net/Net.h", "typedef enum\n{\n    NET_UP\n} MODULE_NET_LOG_MESSAGE_ID_TYPE;\n");
                Assert.Equal(0, fw.Run("-s source"));
                String prv = fw.Read("source/log/Log_prv.h");
                Assert.Equal(3, Filters(prv).Count);
                foreach (String flags in Filters(prv).Values)
                    Assert.Equal("LOG_ALLOW_EXCEPTION | LOG_ALLOW_EVENT | LOG_ALLOW_ERROR", flags);

                prv = SetFilter(prv, "MODULE_BSP", "LOG_ALLOW_INFO | LOG_ALLOW_ERROR");
                prv = SetFilter(prv, "MODULE_HELLO", "LOG_ALLOW_ALL");
                prv = SetFilter(prv, "MODULE_NET", "LOG_ALLOW_NONE");
                fw.Write("source/log/Log_prv.h", prv);
                Assert.Equal(0, fw.Run("-s source"));

                Dictionary<String, String> filters = Filters(fw.Read("source/log/Log_prv.h"));
                Assert.Equal("LOG_ALLOW_INFO | LOG_ALLOW_ERROR", filters["MODULE_BSP"]);
                // LOG_ALLOW_ALL comes back expanded into the individual flags, while the BSP and
                // NET edits are kept exactly as written.
                Assert.Equal("LOG_ALLOW_INFO | LOG_ALLOW_EXCEPTION | LOG_ALLOW_EVENT | LOG_ALLOW_ERROR", filters["MODULE_HELLO"]);
                Assert.Equal("LOG_ALLOW_NONE", filters["MODULE_NET"]);
            }
        }

        #endregion

        #region---------- iTool and MAC ----------

        [Fact]
        public void ItoolSectionIsReplacedOrAppended()
        {
            using (Firmware fw = new Firmware())
            {
                // a.ini already has an enum section with a stale item. b.ini has none.
                fw.Write("cfg/a.ini", "[general]\r\nname=general\r\n[end]\r\n[enum]\r\nname=enum_log_module_message_id\r\nitem=1,OLD_MESSAGE\r\n[end]\r\n[other]\r\nname=other\r\n[end]\r\n");
                fw.Write("cfg/b.ini", "[general]\r\nname=general\r\n[end]\r\n");
                Assert.Equal(0, fw.Run("-s source -i cfg/*.ini"));

                String a = fw.Read("cfg/a.ini");
                Assert.DoesNotContain("OLD_MESSAGE", a);
                // Carriage returns are dropped so the checks do not depend on the line endings the
                // tool writes.
                Assert.Contains("name=enum_log_module_message_id\nitem=0,MODULE_BSP_BSP_RESET\n", a.Replace("\r", ""));
                // The replaced section keeps its place, and the section after it is untouched.
                Assert.Contains("item=262,MODULE_HELLO_HELLO_AGAIN\n[end]\n[other]\nname=other\n[end]\n", a.Replace("\r", ""));

                String b = fw.Read("cfg/b.ini").Replace("\r", "");
                // The missing section is appended after a blank line.
                Assert.StartsWith("[general]\nname=general\n[end]\n\n[enum]", b);
                Assert.Contains("name=enum_log_module_message_id\nitem=0,MODULE_BSP_BSP_RESET\n", b);
                Assert.EndsWith("item=262,MODULE_HELLO_HELLO_AGAIN\n[end]\n", b);
            }
        }

        [Fact]
        public void MacXmlIsNamedAfterNewestOutFile()
        {
            using (Firmware fw = new Firmware())
            {
                // The project data supplies the device and version { 3, 1, 14 }, which must appear
                // as 3.1.14.
                fw.Write("source/app/Project.c", "const API019_PROJECT_DATA_TYPE Project_Data[1] =\n{\n    API019_DEVICE_MCU,\n    { 3, 1, 14 }\n};\n");
                fw.Write("build/old.out", "");
                fw.Write("build/new.out", "");
                // Backdating old.out makes new.out the newest file even if both writes share one
                // timestamp.
                File.SetLastWriteTime(Path.Combine(fw.Dir, "build/old.out"), DateTime.Now.AddHours(-1));
                Assert.Equal(0, fw.Run("-s source -m build"));

                Assert.False(File.Exists(Path.Combine(fw.Dir, "build/old_MCU_Messages.xml")));
                String xml = fw.Read("build/new_MCU_Messages.xml");
                Assert.Contains("<Device name=\"NUCLEUS_MCU\" id=\"2\">", xml);
                Assert.Contains("<FirmwareVersion>3.1.14</FirmwareVersion>", xml);
                // 0x0105 is 261, the ID of HELLO_FAILED.
                Assert.Matches(@"<Id>0x0105</Id>\s*<Message>MODULE_HELLO_HELLO_FAILED</Message>", xml);
            }
        }

        #endregion

        #region---------- Errors and Backups ----------

        [Fact]
        public void MissingParameterFileFails()
        {
            using (Firmware fw = new Firmware(false))
            {
                // Without Log_prm.h the tool exits with 1 and names the missing file.
                Assert.Equal(1, fw.Run("-s source"));
                Assert.Contains("Unable to find the \"Log_prm.h\" file", fw.Output);
            }
        }

        [Fact]
        public void BackupIsKeptOnlyWhenAskedAndChanged()
        {
            using (Firmware fw = new Firmware())
            {
                Assert.Equal(0, fw.Run("-s source"));
                // The second run finds nothing to change, so even with -b no backup is written.
                // The pattern Log_pr?.1.h covers both headers.
                Assert.Equal(0, fw.Run("-s source -b -v"));
                Assert.Contains("No updates to \"Log_prm.h\" are necessary.", fw.Output);
                Assert.Empty(Directory.GetFiles(Path.Combine(fw.Dir, "source/log"), "Log_pr?.1.h"));

                // A new BSP message changes Log_prm.h, so the next -b run keeps the previous
                // content in Log_prm.1.h.
                fw.Write("source/bsp/Bsp.c", fw.Read("source/bsp/Bsp.c").Replace("BSP_WATCHDOG", "BSP_WATCHDOG,\n    BSP_BROWNOUT"));
                Assert.Equal(0, fw.Run("-s source -b"));
                Assert.Contains("MODULE_BSP_BSP_BROWNOUT", fw.Read("source/log/Log_prm.h"));
                Assert.DoesNotContain("MODULE_BSP_BSP_BROWNOUT", fw.Read("source/log/Log_prm.1.h"));
                // No module was added, so Log_prv.h gets no backup in this run.
                Assert.False(File.Exists(Path.Combine(fw.Dir, "source/log/Log_prv.1.h")));
            }
        }

        #endregion
    }
}
