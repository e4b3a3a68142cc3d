/*
 * Runs a helper process that sits between a local websocket service and the softphone client. With
 * no arguments on Windows, it restarts the websocket service, which is configured to launch this
 * same executable with --pipe. In --pipe or --servicepipe mode, it reads text commands line by
 * line from stdin. It uses them to start, restart or kill the client process, to connect or
 * disconnect a BaresipConsClient, and to forward any other line to that client. Along the way it
 * sends events and crash logs to Sentry and collects a stack dump of the client. The static
 * client, clientProcess, debug, adminmode and SentryUser fields are shared state between the
 * command loop and the helpers it calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using NSCommon.Logger;
using SharpRaven;
using SharpRaven.Data;

namespace NativeSoftphoneHandler2
{
    /// <summary>
    /// Static entry point and command dispatcher; every member is static, so there is one
    /// connection and one tracked client process per handler process.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Reported by the "handler version" command through sVersion.
        /// </summary>
        public static readonly string version = "2.3.0";
        public static readonly string sVersion = "NativeSoftphone version " + version;

        /// <summary>
        /// The SENTRY_DSN environment variable, when set, replaces the built-in DSN; it is read
        /// once at type initialization.
        /// </summary>
        public static readonly String SentryProject = Environment.GetEnvironmentVariable("SENTRY_DSN") ?? "https://PUBLIC_KEY@sentry.io/PROJECT_ID";
        /// <summary>
        /// Set by the "sentry user" command and read by SentryUserFactoryOverride each time it
        /// builds a Sentry user.
        /// </summary>
        public static string SentryUser = "";
        static SentryUserFactoryOverride SentryUserFactory = new SentryUserFactoryOverride();

        /// <summary>
        /// The current console connection; null means not connected, and Send then drops lines
        /// silently.
        /// </summary>
        static BaresipConsClient client = null;
        public static object ws = null;
        static Process clientProcess = null;

        public static readonly String ClientFilename = "NativeSoftphone";
        public static readonly String WebsocketdFilename = "websocketd2";
        public static readonly String MyFilename = "NativeSoftphoneHandler2";

        public static readonly string Product = "NativeSoftphone2";

        /// <summary>
        /// True only when started with --servicepipe; it makes StartClientProcess launch the client
        /// in the active user's session and log folder.
        /// </summary>
        public static bool adminmode = false;
        /// <summary>
        /// Turned on by any stdin line starting with "debugmode" and never turned off; it shows the
        /// client and drmingw windows instead of hiding or killing them.
        /// </summary>
        public static bool debug = false;
        /// <summary>
        /// True on macOS as well; the UNIX branches below use macOS paths and tools.
        /// </summary>
        public static readonly bool isUNIX = Environment.OSVersion.Platform == PlatformID.Unix;


        /// <summary>
        /// Reads the file version of the running assembly; any failure, such as a missing location
        /// or version resource, yields null instead of an exception.
        /// </summary>
        public static string GetMyFileVersion()
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                string location = assembly.Location;
                FileVersionInfo myVersionInfo = FileVersionInfo.GetVersionInfo(location);
                string fileVersion = myVersionInfo.FileVersion;
                return fileVersion;
            }
            catch (System.Exception e)
            {
                return null;
            }
        }

        /// <summary>
        /// Kills every other process named MyFilename, so a newly started handler replaces any
        /// older instance; processes are compared by their id strings.
        /// </summary>
        private static void OnlyMe()
        {
            Process currentProcess = Process.GetCurrentProcess();
            var myId = currentProcess.Id.ToString();
            Process[] processesHandler = Process.GetProcessesByName(MyFilename);
            foreach (Process p in processesHandler)
            {
                if (myId != p.Id.ToString())
                {
                    p.Kill();
                }
            }
        }

        /// <summary>
        /// Sets up logging and the working directory, then picks a mode from the first argument.
        /// Any exception escaping a mode, including one thrown from the read loop, is reported to
        /// Sentry and ends Main.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                // Runs before anything else so an older handler instance is gone before this one
                // starts logging or reading stdin.
                OnlyMe();

                Logger.Init("Handler");
                Logger.WriteLine("Starting Handler", "HandlerMain");

                String dir = "";
                if (!isUNIX) dir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                else
                {
                    // GetCodeBase returns the directory with a trailing slash, so appending
                    // MyFilename builds the full executable path.
                    dir = GetCodeBase();
                    if (!File.Exists(dir + MyFilename))
                    {
                        // running from mac installer, cwd does not exist anymore?
                        dir = "/Applications/NativeSoftphone2.app/Contents/MacOS/";
                    }
                }

                if (!isUNIX)
                {
                    SystemEvents.SessionSwitch += new SessionSwitchEventHandler((object sender, SessionSwitchEventArgs s) =>
                    {
                        Logger.WriteLine("session switch event: " + s.Reason.ToString());
                    });
                }

                // Relative names used later ("./config", "websocket", the certificate files, the
                // client executable) all resolve against this directory.
                Directory.SetCurrentDirectory(dir);

                // With no arguments, only Windows does work (restarting the service); on UNIX,
                // Main simply returns.
                if (args.Length == 0)
                {
                    if (!isUNIX)
                    {
                        RestartWebsocketService();
                    }
                }
                else if (args[0] == "--pipe")
                {
                    ApplicationRun(args);
                }
                else if (args[0] == "--servicepipe")
                {
                    adminmode = true;
                    ApplicationRun(args);
                }
                else
                {
                    Environment.Exit(0);
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine("Exception: uploading to sentry!");
                SentryLog(new SentryEvent(e));
                // The logged message is cut to at most 200 characters; the full exception has
                // already gone to Sentry.
                Logger.WriteLine(e.Message.Substring(0, Math.Min(e.Message.Length, 200)), "HandlerMain");
            }
        }

        /// <summary>
        /// Wraps a plain message in an Info-level event.
        /// </summary>
        public static void SentryLog(String s)
        {
            SentryEvent ev = new SentryEvent(s);
            ev.Level = ErrorLevel.Info;
            SentryLog(ev);
        }

        /// <summary>
        /// Builds a new RavenClient on every call and swallows every exception, so reporting can
        /// never break the caller.
        /// </summary>
        public static void SentryLog(SentryEvent ev)
        {
            try
            {
                var client = new RavenClient(SentryProject, null, null, SentryUserFactory);
                client.Capture(ev);
            }
            catch (Exception e)
            {}
        }

        /// <summary>
        /// Replaces any Extra already on the event with a single "data" entry holding the given
        /// text, then captures it like the overload above.
        /// </summary>
        public static void SentryLog(SentryEvent ev, String data)
        {
            try
            {
                var client = new RavenClient(SentryProject, null, null, SentryUserFactory);
                var extra = new Dictionary<string, string>();
                extra.Add("data", data);
                ev.Extra = extra;
                client.Capture(ev);
            }
            catch (Exception e)
            {}
        }

        private static String GetCodeBase()
        {
            String codeBase = Assembly.GetExecutingAssembly().CodeBase;
            codeBase = Regex.Replace(codeBase, "file://", "");
            int slash = codeBase.LastIndexOf("/");
            codeBase = codeBase.Substring(0, slash + 1);
            Logger.WriteLine("codeBase: " + codeBase);

            return codeBase;
        }

        /// <summary>
        /// Shared by --pipe and --servicepipe; it runs CheckUpdates before blocking in the read
        /// loop, which only leaves through Environment.Exit or an exception.
        /// </summary>
        private static void ApplicationRun(string[] args)
        {
            Logger.WriteLine("os: " + (isUNIX ? "osx" : "windows"));

            // Needed since mono 6.6.0.161?
            Console.InputEncoding = Encoding.UTF8;
            Console.OutputEncoding = Encoding.UTF8;

            Updates.CheckUpdates();
            EnterReadLoop();
        }

        /// <summary>
        /// Kills running websocketd2 process and start new one
        /// </summary>
        static void RestartWebsocketService()
        {
            KillAllProcesses(WebsocketdFilename);
            StartServiceProcess();
        }

        /// <summary>
        /// Handles one stdin line per iteration. Cases are tested in order, so "sentry user" must
        /// stay above the broader "sentry " prefix, and "debugmode" and "handler update" match any
        /// line with those prefixes.
        /// </summary>
        static void EnterReadLoop()
        {
            // loop: reading lines from stdin
            while (true)
            {
                String s = Console.ReadLine();
                // stdin was closed: the websocket connection ended.
                if (s == null) s = "exit";
                switch (s)
                {
                    case "disconnect":
                        Disconnect();
                        break;
                    case "connect":
                        // Reuses a single running client process if there is one, otherwise starts
                        // a fresh one, then opens a new console connection.
                        SetupClientProcess(false);
                        Connect();
                        break;
                    case "restart":
                        ClientRestart();
                        Connect();
                        break;
                    case String str when str.StartsWith("debugmode"):
                        debug = true;
                        break;
                    case "exit":
                        Disconnect();
                        Environment.Exit(0);
                        break;
                    case "quit":
                        // Kills the client processes but leaves the client field set, so later
                        // lines are still passed to its Send.
                        KillAllProcesses(ClientFilename);
                        break;
                    case "stacktrace":
                        IssueCoredump();
                        break;
                    case "handler terminate":
                        Environment.Exit(0);
                        break;
                    case "throw exception":
                        // Deliberately leaves the loop; Main catches the exception and reports it
                        // to Sentry, which ends the handler.
                        throw new Exception("test");
                    case "handler version":
                        Logger.WriteLine(sVersion);
                        break;
                    case String str when str.StartsWith("handler update"):
                        // Strips every occurrence of "handler update " and passes the rest as the
                        // update argument.
                        Updates.HandlerUpdate(s.Replace("handler update ", ""));
                        break;
                    case String str when str.StartsWith("sentry user"):
                        // Example: "sentry user alice " stores "alice"; this value is attached to
                        // every later Sentry event.
                        s = s.Substring("sentry user".Length).Trim();
                        SentryUser = s;
                        break;
                    case String str when str.StartsWith("sentry "):
                        // Reporting runs on its own thread so that stdin reading does not wait on
                        // the network; exceptions are logged there and never reach Main. The
                        // string s is declared inside the loop body, so each thread owns its own
                        // copy.
                        new System.Threading.Thread(new System.Threading.ThreadStart(() => {
                            try
                            {
                                // A literal backslash-n sequence becomes a real newline, which
                                // lets a single stdin line carry a multi-line report.
                                s = s.Replace("\\n", "\n");
                                // A level word after "sentry " is optional; without one of the
                                // five known words, the event stays Info and the text is kept
                                // unchanged.
                                var level = ErrorLevel.Info;
                                s = s.Substring("sentry ".Length);
                                if (s.StartsWith("info "))
                                {
                                    level = ErrorLevel.Info;
                                    s = s.Substring("info ".Length);
                                }
                                else if (s.StartsWith("error "))
                                {
                                    level = ErrorLevel.Error;
                                    s = s.Substring("error ".Length);
                                }
                                else if (s.StartsWith("debug "))
                                {
                                    level = ErrorLevel.Debug;
                                    s = s.Substring("debug ".Length);
                                }
                                else if (s.StartsWith("warning "))
                                {
                                    level = ErrorLevel.Warning;
                                    s = s.Substring("warning ".Length);
                                }
                                else if (s.StartsWith("fatal "))
                                {
                                    level = ErrorLevel.Fatal;
                                    s = s.Substring("fatal ".Length);
                                }

                                // The program log is appended only to single-line Debug, Error or
                                // Fatal reports; a report that already has a second line keeps its
                                // own data.
                                if (!s.Contains("\n"))
                                {
                                    if (level == ErrorLevel.Debug || level == ErrorLevel.Error || level == ErrorLevel.Fatal)
                                    {
                                        // add program.log to report
                                        try
                                        {
                                            String plog = CrashReport.GetProgramLog(500);
                                            s = s + "\n" + plog;
                                        }
                                        catch
                                        {
                                            Logger.WriteLine("Failed to append program.log to sentryevent");
                                        }
                                    }
                                }

                                if (s.Contains("\n"))
                                {
                                    // The first line becomes the event message and everything
                                    // after the first newline goes into the "data" extra. For
                                    // example, "sentry error Boom\nline2" gives an Error event
                                    // "Boom" with data "line2".
                                    String message = s.Substring(0, s.IndexOf("\n")).Trim();
                                    String data = s.Substring(s.IndexOf("\n")).Trim();
                                    var ev = new SentryEvent(message);
                                    ev.Level = level;
                                    SentryLog(ev, data);
                                }
                                else
                                {
                                    var ev = new SentryEvent(s.Trim());
                                    ev.Level = level;
                                    SentryLog(ev);
                                }
                            }
                            catch(Exception e)
                            {
                                Logger.WriteLine("sentry error: " + e);
                            }
                        })).Start();
                        break;
                    default:
                        // Blank or whitespace-only lines are not forwarded.
                        if (!s.Trim().Equals(""))
                            Send(s);
                        break;
                }
            }
        }

        /// <summary>
        /// Clearing the field after disconnecting makes later Send calls no-ops and lets Connect
        /// create a new client.
        /// </summary>
        static void Disconnect()
        {
            if (client != null)
            {
                client.Disconnect();
                client = null;
            }
        }

        /// <summary>
        /// Read cons_listen port from configfile
        /// </summary>
        /// <returns></returns>
        static int ReadConfigPort()
        {
            // Falls back to 5555 when no cons_listen line parses; a missing ./config file throws
            // instead, and the exception ends the handler through Main.
            int port = 5555;

            String[] lines = File.ReadAllText("./config").Split('\n');
            foreach (String l in lines)
            {
                if (l.StartsWith("cons_listen"))
                {
                    String line = l.Replace("cons_listen", "");
                    line = line.Replace("127.0.0.1:", "");
                    line = line.Trim();
                    try
                    {
                        port = Int32.Parse(line);
                        return port;
                    }
                    catch (Exception e)
                    {
                        Logger.WriteLine("could not parse cons_listen port", "HandlerMain");
                    }
                }
            }
            return port;
        }

        static void Connect()
        {
            // The port is a static field on BaresipConsClient, so it must be set before the new
            // instance connects.
            BaresipConsClient.port = ReadConfigPort();

            if (client != null) Disconnect();
            client = new BaresipConsClient();
            client.ConnectToServer();
        }

        internal static void Send(String data)
        {
            if (client != null)
            {
                client.Send(data);
            }
        }

        /// <summary>
        /// Drops the connection, then always kills and relaunches the client; the caller reconnects
        /// afterwards.
        /// </summary>
        static void ClientRestart()
        {
            Logger.Log("ClientRestart", "HandlerMain");
            if (client != null)
            {
                Disconnect();
            }
            SetupClientProcess(true);
        }

        /// <summary>
        /// Starts a client unless exactly one is already running and no restart was asked for. With
        /// 0 running it just starts one; with 2 or more, or on restart, it kills them all first.
        /// The single-process case only records that process in clientProcess.
        /// </summary>
        static void SetupClientProcess(bool restart)
        {
            int num = GetNumProcesses(ClientFilename);
            Logger.WriteLine("client processes: " + num);
            if (restart || num != 1)
            {
                if (num != 0)
                {
                    KillAllProcesses(ClientFilename);
                }
                StartClientProcess();
            }
            else
            {
                clientProcess = Process.GetProcessesByName(ClientFilename)[0];
            }
        }


        static void StartServiceProcess()
        {
            // read portnumber from bind_port directive
            int portnum = 9878;
            String configFilename = "websocket";
            if (File.Exists(configFilename))
            {
                String[] lines = File.ReadAllText(configFilename).Split('\n');
                foreach (String l in lines)
                {
                    if (l.StartsWith("bind_port"))
                    {
                        String line = l.Replace("bind_port", "").Trim();
                        try
                        {
                            portnum = Int32.Parse(line);
                        }
                        catch (Exception e)
                        {
                            Logger.WriteLine(e.ToString(), "HandlerMain");
                        }
                    }
                }
            }
            // start cgi alike websocket server that the native client will make http requests to
            String exe = WebsocketdFilename + (isUNIX ? "" : ".exe");
            // On UNIX, the "./" prefix makes the service run the handler from the working
            // directory set in Main; on Windows, ".exe" is appended instead.
            String path = (isUNIX ? "./" : "") + MyFilename + (isUNIX ? "" : ".exe");
            String args = "--loglevel=debug --ssl --sslcert localhost.cert.pem --sslkey localhost.key.pem --passenv LOCALAPPDATA,APPDATA,SystemRoot,SystemDrive,USERNAME --address=127.0.0.1 --devconsole --port=" + portnum + " " + path + " --pipe";

            bool UseShellExecute = true;
            bool RedirectStandardOutput = false;

            if (isUNIX)
            {
                UseShellExecute = false;
            }

            Process.Start(new ProcessStartInfo
            {
                UseShellExecute = UseShellExecute,
                FileName = exe,
                Arguments = args,
                RedirectStandardOutput = RedirectStandardOutput,
                RedirectStandardInput = RedirectStandardOutput,
                RedirectStandardError = RedirectStandardOutput,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            Logger.WriteLine("service restarted on port: " + portnum, "HandlerMain");
        }

        /// <summary>
        /// Sets where CrashReport looks for crash and program logs, checks them, and then launches
        /// the client in one of three ways: as the active user (admin mode), directly (Windows), or
        /// through su and open (macOS).
        /// </summary>
        static void StartClientProcess()
        {
            bool UseShellExecute = true;

            bool RedirectStandardOutput = false;
            String args = "-v -f . -m filelog";
            String path = "";

            if (isUNIX)
            {
                path = ClientFilename;
            }
            else
            {
                path = ClientFilename;
            }

            if (!isUNIX)
            {
                String localappdata = null;
                if (adminmode)
                {
                    // In admin mode, the log folder is taken from the active user's local
                    // application data instead of the account running this handler.
                    localappdata = ProcessExtensions.GetActiveUserAppDataLocal();
                    Logger.WriteLine("appdatalocal: " + localappdata);
                } else
                {
                    localappdata = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    Logger.WriteLine("appdatalocal: " + localappdata);
                }
                // Example layout: <LocalAppData>\NativeSoftphone2\log\crash.log and program.log.
                String configLogPath = localappdata + Path.DirectorySeparatorChar + Product + Path.DirectorySeparatorChar + "log";
                CrashReport.SetCrashReportsFile(configLogPath + Path.DirectorySeparatorChar + "crash.log");
                CrashReport.SetProgramLogFile(configLogPath + Path.DirectorySeparatorChar + "program.log");
                try
                {
                    CrashReport.CheckCrashReports();
                }
                catch (Exception e)
                {
                    Logger.WriteLine(e.ToString());
                }

                if (adminmode)
                {
                    // Launches the client in the active user's session; clientProcess is not
                    // updated on this path.
                    ProcessExtensions.StartProcessAsCurrentUser(path + ".exe", args, Directory.GetCurrentDirectory(), debug);
                }
                else
                {
                    clientProcess = Process.Start(
                        new ProcessStartInfo
                        {
                            UseShellExecute = UseShellExecute,
                            FileName = path,
                            Arguments = args,
                            RedirectStandardOutput = RedirectStandardOutput,
                            RedirectStandardInput = RedirectStandardOutput,
                            RedirectStandardError = RedirectStandardOutput,
                            WindowStyle = debug ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden
                        }
                    );
                }
            }
            else
            {
                // find active user on macos
                String user = null;
                // stat with %Su on /dev/console prints the owner of the console, which is the
                // logged-in user; if several lines come out, the last one wins.
                Process p = new Process();
                p.StartInfo.FileName = "/usr/bin/stat";
                p.StartInfo.Arguments = "-f \"%Su\" /dev/console";
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.CreateNoWindow = true;
                p.Start();
                while (!p.StandardOutput.EndOfStream)
                {
                    user = p.StandardOutput.ReadLine().Trim();
                    Logger.WriteLine("run softphone as currently logged on user: '" + user + "'");
                }

                // Names with characters outside letters, digits, dot, underscore and hyphen stop
                // the launch, because the name is inserted into the su command lines below.
                if (user != null && !Regex.IsMatch(user, "^[A-Za-z0-9._-]+$"))
                {
                    Logger.WriteLine("invalid user name, client not started");
                    return;
                }

                // read macos user's home dir
                String userHomeDir = null;
                // Runs a shell as that user to print $HOME, which then locates the crash report
                // folder and the program log under ~/Library/Logs.
                Process p1 = new Process();
                p1.StartInfo.FileName = "/usr/bin/su";
                p1.StartInfo.Arguments = user + " -c 'echo $HOME'";
                p1.StartInfo.UseShellExecute = false;
                p1.StartInfo.RedirectStandardOutput = true;
                p1.StartInfo.CreateNoWindow = true;
                p1.Start();
                while (!p1.StandardOutput.EndOfStream)
                {
                    userHomeDir = p1.StandardOutput.ReadLine().Trim();
                    Logger.WriteLine("user HOME: '" + userHomeDir + "'");
                }
                CrashReport.SetCrashReportsPath(userHomeDir + Path.DirectorySeparatorChar + "Library" + Path.DirectorySeparatorChar + "Logs" + Path.DirectorySeparatorChar + "DiagnosticReports");
                CrashReport.SetProgramLogFile(userHomeDir + Path.DirectorySeparatorChar + "Library" + Path.DirectorySeparatorChar + "Logs" + Path.DirectorySeparatorChar + Product + Path.DirectorySeparatorChar + "program.log");
                try
                {
                    CrashReport.CheckCrashReports();
                }
                catch (Exception e)
                {
                    Logger.WriteLine(e.ToString());
                }

                path = "/usr/bin/su";
                String wd = "/Applications/NativeSoftphone2.app/Contents/MacOS/";
                // The app is opened through su as the console user with -f set to the bundle's
                // MacOS folder; clientProcess therefore refers to the su process, not the client
                // itself.
                args = "-l " + user + " -c 'open /Applications/NativeSoftphone2.app --args -f " + wd + " -m filelogger'";

                clientProcess = Process.Start(new ProcessStartInfo
                {
                    UseShellExecute = UseShellExecute,
                    FileName = path,
                    Arguments = args,
                    WorkingDirectory = wd,
                    RedirectStandardOutput = RedirectStandardOutput,
                    RedirectStandardInput = RedirectStandardOutput,
                    RedirectStandardError = RedirectStandardOutput,
                    WindowStyle = debug ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden
                });
            }
            Logger.WriteLine("client started");
        }

        /// <summary>
        /// Repeats until a lookup finds no process with the name that it can kill. A process that
        /// refuses to be killed is left running. Each round sleeps 100 ms, so even a call with
        /// nothing to kill takes at least that long.
        /// </summary>
        static public void KillAllProcesses(String processname)
        {
            bool nothingfound = false;
            while (!nothingfound) {
                nothingfound = true;
                Process[] processes = Process.GetProcessesByName(processname);
                foreach (Process p in processes)
                {
                    try
                    {
                        p.Kill();
                        // A successful kill forces one more lookup round, so processes that appear
                        // while killing are caught too.
                        nothingfound = false;
                    }
                    catch (Exception e) {}
                }
                System.Threading.Thread.Sleep(100);
            }
        }

        static int GetNumProcesses(String processname)
        {
            return Process.GetProcessesByName(processname).Length;
        }

        /// <summary>
        /// Asks for a stack dump of the running client and does nothing if none is running. On UNIX
        /// it sends signal 3 (SIGQUIT) with pkill and waits for pkill to exit. On Windows it
        /// attaches drmingw, saves its output to the crash report file, then kills the client.
        /// </summary>
        static void IssueCoredump()
        {
            if (GetNumProcesses(ClientFilename) == 0)
            {
                Logger.WriteLine("no client running?");
                return;
            }

            if (isUNIX)
            {
                Logger.WriteLine("will run pkill -3 on process..");
                Process p = Process.Start(new ProcessStartInfo
                {
                    UseShellExecute = true,
                    FileName = "/usr/bin/pkill",
                    Arguments = "-3 " + ClientFilename
                });
                // This waits on pkill itself, polling every 100 ms and logging each time it is
                // still running.
                while (!p.HasExited)
                {
                    System.Threading.Thread.Sleep(100);
                    Logger.WriteLine("pkill still running..");
                }
                Logger.WriteLine("pkill done.");
                return;
            }
            try
            {
                // kill running drmingw
                KillAllProcesses("drmingw");

                String name = "drmingw";
                String args = "-b -p " + ClientFilename.ToLower() + ".exe";

                Logger.WriteLine("will run " + name + " " + args);

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.UseShellExecute = false;
                startInfo.FileName = name;
                startInfo.Arguments = args;
                startInfo.CreateNoWindow = true;

                // Calls ShowWindow(false) 200 times at 10 ms intervals, about 2 seconds, to keep
                // the drmingw window hidden while it starts up.
                new System.Threading.Thread(new System.Threading.ThreadStart(() => {
                    int sleeptime = 10;
                    for (int i = 0; i < 200; i++) {
                        DrmingwHandler.ShowWindow(false);
                        System.Threading.Thread.Sleep(sleeptime);
                    };
                })).Start();

                Process p = Process.Start(startInfo);

                System.Threading.Thread.Sleep(1000);

                // wait for drmingw dump
                int maxwait = 10000;
                int time = 0;
                int sleeptime = 1000;
                String trace = null;

                // WAIT for new trace to be written if trace.Length is increasing
                int prevtracelen = 0;
                bool wait_longer = false;

                // Keeps polling once per second until the trace contains "re_main" and its length
                // has stopped growing, with a cap of about 10 seconds. For example, reads of 800
                // then 800 bytes with "re_main" stop after the second read; reads of 800 then 1200
                // force at least one more round.
                while ((trace == null || !trace.Contains("re_main")) || wait_longer)
                {
                    // reset variable if we decided to wait longer
                    wait_longer = false;

                    System.Threading.Thread.Sleep(sleeptime);
                    time += sleeptime;
                    trace = DrmingwHandler.ReadIt();
                    Logger.WriteLine("trace.length: " + trace.Length);

                    if (trace.Length > prevtracelen) wait_longer = true;
                    prevtracelen = trace.Length;

                    if (time >= maxwait) break;
                }

                // The collected trace goes to the Windows crash report file, even when the wait
                // timed out.
                if (trace != null) File.WriteAllText(CrashReport.GetWindowsCrashReportsFile(), trace);
                Logger.WriteLine(name + " done. time: " + time);

                // The client is killed after dumping, so a following "connect" or "restart" starts
                // a new one.
                KillAllProcesses(ClientFilename);

                // Outside debug mode, drmingw is closed; in debug mode its window is shown and
                // left open.
                if (!debug)
                {
                    p.Kill();
                } else {
                    DrmingwHandler.ShowWindow(true);
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine("coredump exception: " + e.Message);
            }
        }

        /// <summary>
        /// Ends the handler at once after closing the connection; the client field is not cleared
        /// because the process exits right after.
        /// </summary>
        public static void Shutdown()
        {
            Logger.WriteLine("shutdown due to other connection", "HandlerMain");
            if (client != null)
            {
                client.Disconnect();
            }
            Environment.Exit(0);
        }
    }


    /// <summary>
    /// Gives RavenClient its user by wrapping the current value of Program.SentryUser, so a "sentry
    /// user" command affects events sent after it.
    /// </summary>
    class SentryUserFactoryOverride : ISentryUserFactory
    {
        public SentryUser Create()
        {
            return new SentryUser(Program.SentryUser);
        }
    }
}
