/*
 * Stand-in for Visual Studio, which does not run here. Host loads the add-in that a .AddIn file
 * names and plays the automation objects that the add-in uses: DTE2, Debugger, Commands2, Windows2,
 * Events, DebuggerEvents and AddIn are each this one object seen through Automation, a process is a
 * DebuggedProcess, and a tool window is a Form. It debugs nothing: it starts programs and keeps the
 * list of the processes started or attached that still run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Linq;
using EnvDTE;
using EnvDTE80;
using Extensibility;

namespace VSHost
{
    public class Host
    {
        public readonly Control Ui = new Control();
        /// <summary>
        /// CurrentProcess here is simply the first listed process, or null when none is listed,
        /// while Visual Studio gives the process that the debugger has selected.
        /// </summary>
        public readonly List<DebuggedProcess> Debugged = new List<DebuggedProcess>();
        /// <summary>Full names of the commands that the add-in registered.</summary>
        public readonly List<string> Registered = new List<string>();
        public IDTCommandTarget AddIn;
        public Form ToolWindow;
        public Control ToolControl;
        public string ProgID { get; private set; }
        public event _dispDebuggerEvents_OnEnterDesignModeEventHandler OnEnterDesignMode;

        /// <summary>Made on the thread that runs the message loop, which then runs every call.</summary>
        public Host()
        {
            Automation.Ui = Ui;
            IntPtr handle = Ui.Handle; // the handle that Invoke needs
            Timer watch = new Timer { Interval = 250, Enabled = true };
            watch.Tick += delegate
            {
                if (Debugged.RemoveAll(p => !p.Running) > 0 && Debugged.Count == 0)
                    OnEnterDesignMode?.Invoke(dbgEventReason.dbgEventReasonEndProgram);
            };
        }

        public DTE2 DTE => Automation.Make<DTE2>(this);

        /// <summary>Loads the add-in class that the .AddIn file names and connects it.</summary>
        public void Load(string addInFile)
        {
            XDocument file = XDocument.Load(addInFile);
            Func<string, string> value = name => file.Descendants().First(e => e.Name.LocalName == name).Value;
            Assembly assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(addInFile), value("Assembly")));
            ProgID = value("FullClassName");
            object connect = assembly.CreateInstance(ProgID);
            AddIn = (IDTCommandTarget)connect;
            Array custom = new object[0];
            ((IDTExtensibility2)connect).OnConnection(DTE, ext_ConnectMode.ext_cm_AfterStartup, Automation.Make<AddIn>(this), ref custom);
        }

        public Debugger Debugger => Automation.Make<Debugger>(this);
        public Commands Commands => Automation.Make<Commands2>(this);
        public Windows Windows => Automation.Make<Windows2>(this);
        public Events Events => Automation.Make<Events>(this);
        public DebuggerEvents DebuggerEvents => Automation.Make<DebuggerEvents>(this);

        public Processes DebuggedProcesses => Processes(Debugged);
        public Processes LocalProcesses =>
            Processes(System.Diagnostics.Process.GetProcesses().Select(p => new DebuggedProcess(this, p.Id, null, null)));
        public EnvDTE.Process CurrentProcess => Debugged.Count == 0 ? null : Automation.Make<EnvDTE.Process>(Debugged[0]);

        private static Processes Processes(IEnumerable<DebuggedProcess> list) =>
            Automation.Make<Processes>(list.Select(p => Automation.Make<EnvDTE.Process>(p)).ToList());

        /// <summary>Runs a command as the Command Window does: an add-in's through QueryStatus and Exec.</summary>
        public void ExecuteCommand(string name, string args)
        {
            Console.WriteLine("> " + name + " " + args);
            string full = Registered.Find(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase));
            if (full != null)
            {
                vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
                object text = null, varIn = args, varOut = null;
                bool handled = false;
                AddIn.QueryStatus(full, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
                if ((status & vsCommandStatus.vsCommandStatusEnabled) == 0)
                    throw new COMException("Command \"" + name + "\" is not available.");
                AddIn.Exec(full, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
                return;
            }
            // Only these three built-in commands exist here, and any other name throws
            // COMException, whereas Visual Studio has many more; Debug.Start here starts the
            // program as a plain child process and does not debug it.
            switch (name.ToLowerInvariant())
            {
                case "debug.start":
                    string[] program = Split(args);
                    System.Diagnostics.Process started = System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(program[0], program[1]) { UseShellExecute = false, RedirectStandardInput = true });
                    Debugged.Add(new DebuggedProcess(this, started.Id, program[0], started));
                    break;
                case "debug.stopdebugging":
                    if (Debugged.Count == 0)
                        throw new COMException("Command \"" + name + "\" is not available.");
                    foreach (DebuggedProcess p in Debugged)
                        if (p.Started != null && !p.Started.HasExited)
                            p.Started.Kill();
                    Debugged.Clear();
                    OnEnterDesignMode?.Invoke(dbgEventReason.dbgEventReasonStopDebugging);
                    break;
                case "debug.processes":
                    foreach (DebuggedProcess p in Debugged)
                        Console.WriteLine("  " + p.ProcessID + " " + p.Name);
                    break;
                default:
                    throw new COMException("Command \"" + name + "\" is not valid.");
            }
        }

        /// <summary>Splits a command line into its first word and the rest.</summary>
        public static string[] Split(string line)
        {
            string[] parts = line.Trim().Split(new[] { ' ' }, 2);
            return new[] { parts[0], parts.Length > 1 ? parts[1] : "" };
        }

        /// <summary>
        /// Only records the full name and returns null, unlike Visual Studio, which returns the new
        /// Command; the tooltip, bitmap, status, style and control type are ignored.
        /// </summary>
        public Command AddNamedCommand2(AddIn addIn, string name, string buttonText, string tooltip, bool msoButton, object bitmap,
            ref object[] contextUIGUIDs, int status, int style, vsCommandControlType controlType)
        {
            string full = addIn.ProgID + "." + name;
            if (Registered.Exists(c => string.Equals(c, full, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("A command named " + full + " exists already.");
            Registered.Add(full);
            return null;
        }

        public Window CreateToolWindow2(AddIn addIn, string assemblyPath, string className, string caption, string guidPosition,
            ref object controlObject)
        {
            controlObject = ToolControl = (Control)Assembly.LoadFrom(assemblyPath).CreateInstance(className);
            ToolControl.Dock = DockStyle.Fill;
            ToolWindow = new Form { Text = caption, Width = 640, Height = 240 };
            ToolWindow.Controls.Add(ToolControl);
            return Automation.Make<Window2>(ToolWindow);
        }

        internal void Detached()
        {
            if (Debugged.Count == 0)
                OnEnterDesignMode?.Invoke(dbgEventReason.dbgEventReasonDetachProgram);
        }
    }

    /// <summary>A process of this machine, as EnvDTE.Process.</summary>
    public class DebuggedProcess
    {
        private readonly Host host;
        private readonly string name;
        public readonly System.Diagnostics.Process Started;

        public DebuggedProcess(Host host, int processID, string name, System.Diagnostics.Process started)
        {
            this.host = host;
            ProcessID = processID;
            this.name = name;
            Started = started;
        }

        public int ProcessID { get; }
        public string Name => name ?? System.Diagnostics.Process.GetProcessById(ProcessID).MainModule.FileName;
        public bool Running => Started != null ? !Started.HasExited : Directory.Exists("/proc/" + ProcessID);

        public void Attach()
        {
            if (!Running)
                throw new COMException("Process " + ProcessID + " is not running.");
            if (!host.Debugged.Exists(p => p.ProcessID == ProcessID))
                host.Debugged.Add(this);
        }

        public void Detach(bool waitForBreakOrEnd)
        {
            if (host.Debugged.RemoveAll(p => p.ProcessID == ProcessID) > 0)
                host.Detached();
        }
    }
}
