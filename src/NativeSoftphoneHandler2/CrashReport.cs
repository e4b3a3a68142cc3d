/*
 * Finds crash reports left by a client program, sends each as a fatal Sentry event through
 * Program.SentryLog, and removes it so that it is reported once. The static setters must supply
 * paths before CheckCrashReports runs. On Unix, every matching .crash file in a folder is uploaded
 * with the crashed thread's section first. On Windows, a single stack dump file has its address
 * columns and certain frames stripped, a bracketed text is chosen as the message, the tail of the
 * program log is attached, and the file is renamed aside.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using NSCommon.Logger;
using SharpRaven;
using SharpRaven.Data;

namespace NativeSoftphoneHandler2
{
    class CrashReport
    {
        private static string crashReportsPath, crashReportsFile, programLog;

        public static void SetCrashReportsPath(string path)
        {
            crashReportsPath = path;
        }

        public static void SetCrashReportsFile(string file)
        {
            crashReportsFile = file;
        }

        public static string GetWindowsCrashReportsFile()
        {
            return crashReportsFile;
        }

        public static void SetProgramLogFile(string file)
        {
            programLog = file;
        }

        public static void CheckCrashReports()
        {
            if(Program.isUNIX)
            {
                CheckCrashReportOSX();
            }
            else
            {
                CheckCrashReportWindows();
            }
        }

        private static void CheckCrashReportWindows()
        {
            if (!File.Exists(crashReportsFile))
            {
                return;
            }

            string content = File.ReadAllText(crashReportsFile);
            // A missing file or one holding only whitespace means there is nothing to report.
            if (content.Trim().Equals(""))
            {
                return;
            }

            // log to sentry
            Logger.WriteLine("found client crash report...");

            // attach the program log
            string programLogContent = GetProgramLog(100);

            // get the error message
            string sentryMessage = "windows client crash";
            string contentAfterFiltering = "";
            // A marker line sets the counter to 6 and is itself dropped once the counter
            // decrements to 5; the next five lines are then dropped. Another marker inside that
            // run restarts the count.
            long framesToSkip = 0;
            foreach (string line in content.Split('\n'))
            {
                string _line = line;
                // Strips a leading run of four 8-character fields, each followed by a space, with
                // one extra space at the end.
                _line = Regex.Replace(_line, @"^........ ........ ........ ........  ", "");
                if (_line.StartsWith("ntdll.dll!_NtWaitForWorkViaWorkerFactory"))
                {
                    framesToSkip = 6;
                }
                else if (_line.StartsWith("ntdll.dll!_DbgBreakPoint"))
                {
                    framesToSkip = 6;
                }
                else if (_line.StartsWith("Registers:"))
                {
                    framesToSkip = 6;
                }

                if (framesToSkip == 0)
                {
                    // lines to remove:
                    bool add = true;
                    // Thread-start frames from ntdll, KERNEL32 and msvcrt are dropped because they
                    // carry no crash detail.
                    if (Regex.IsMatch(_line, @"^ntdll.dll!__RtlUserThreadStart.*|^KERNEL32.DLL!@BaseThreadInitThunk.*"))
                    {
                        add = false;
                    }
                    if (Regex.IsMatch(_line, @"^msvcrt.dll!_threadstartex.*|^msvcrt.dll!_callthreadstartex.*"))
                    {
                        add = false;
                    }
                    // add the rest
                    if (add)
                    {
                        contentAfterFiltering = contentAfterFiltering + _line.Trim() + "\n";
                    }
                }
                else
                {
                    framesToSkip--;
                }
            }

            content = contentAfterFiltering;

            // if this was a breakpoint error and not a crash: move re_main to the beginning
            if (content.Contains("caused a Breakpoint"))
            {
                // Splits into blank-line-separated blocks and moves the blocks containing re_main
                // to the front. For blocks A, B(re_main), C the result is "B\n\n\n\nA\n\nC"; the
                // empty start adds the extra separator.
                string delimiter = "\n\n";
                string contentExtracted = "";
                string[] lines = content.Split(new string[] { delimiter }, StringSplitOptions.None);
                foreach (string line in lines)
                {
                    if (line.Contains("re_main"))
                    {
                        contentExtracted = line + delimiter + contentExtracted;
                    }
                    else
                    {
                        contentExtracted = contentExtracted + delimiter + line;
                    }
                }

                content = contentExtracted;
            }

            // search for some specified message section in the content
            foreach (string line in content.Split('\n'))
            {
                string _line = line;
                if (_line.Contains("["))
                {
                    // The greedy first pattern cuts through the last "[", and the second cuts from
                    // the next "]". For example, "x [a] y [b] z" yields "b". Only the first line
                    // containing "[" is used.
                    _line = Regex.Replace(_line, @".*\[", "");
                    _line = Regex.Replace(_line, @"\].*", "");
                    sentryMessage = _line;
                    break;
                }
            }

            // send to sentry
            var sentryEvent = new SentryEvent(sentryMessage + "\n\n" + content);
            sentryEvent.Level = ErrorLevel.Fatal;

            Logger.WriteLine("uploading to sentry...");
            // The filtered content goes both into the event text and, followed by the log tail,
            // into the second argument.
            Program.SentryLog(sentryEvent, content + "\n" + programLogContent);
            Logger.WriteLine("...done");

            // handle old windows crash report file:
            {
                // For example, "crash.log" is renamed to "crash.logold.log", replacing any earlier
                // copy.
                string oldFile = crashReportsFile + "old.log";
                if (File.Exists(oldFile))
                {
                    try
                    {
                        File.Delete(oldFile);
                    }
                    catch { }
                }
                try
                {
                    File.Move(crashReportsFile, oldFile);
                }
                catch
                {
                    // Used when the rename fails. If the delete also fails, the exception leaves
                    // this method.
                    File.Delete(crashReportsFile);
                }
            }
        }

        private static void CheckCrashReportOSX()
        {
            string programLogContent = GetProgramLog(100);
            string[] files = Directory.GetFiles(crashReportsPath + "/", Program.ClientFilename + "_*.crash");
            foreach (string file in files)
            {
                string content = File.ReadAllText(file);

                // extract the crashed thread:
                string crashedContent = "";
                // The crashed section runs from "Crashed::" up to the next "Thread"; if either is
                // missing it stays empty and only the full report is sent.
                int crashedBegin = content.IndexOf("Crashed::");
                if (crashedBegin != -1)
                {
                    int crashedEnd = content.IndexOf("Thread", crashedBegin);
                    if (crashedEnd != -1)
                    {
                        crashedContent = content.Substring(crashedBegin, crashedEnd - crashedBegin);
                    }
                }

                // log to sentry
                Logger.WriteLine("found client crash report. uploading to sentry... ");
                var sentryEvent = new SentryEvent(crashedContent + "\n\n\n\n" + content);
                sentryEvent.Level = ErrorLevel.Fatal;
                Program.SentryLog(sentryEvent, programLogContent);
                Logger.WriteLine("...done");

                // Deleted after upload so it is not sent again; every file gets the same program
                // log tail.
                File.Delete(file);
            }
        }

        public static string GetProgramLog(int maxlines)
        {
            // attach the program log
            if (!File.Exists(programLog))
            {
                return "";
            }

            string programLogContent = File.ReadAllText(programLog);

            // keep only the last lines:
            string[] lines = programLogContent.Split('\n');
            // Splitting on '\n' counts a trailing newline as one extra empty element. With
            // maxlines 100 and 150 elements, elements 50 to 149 are kept, each followed by "\n".
            if (lines.Length <= maxlines)
            {
                return programLogContent;
            }

            string content = "";
            for (int i = lines.Length - maxlines; i < lines.Length; i++)
            {
                content = content + lines[i] + "\n";
            }

            return content;
        }
    }
}
