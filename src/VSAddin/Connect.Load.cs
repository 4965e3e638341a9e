/*
 * The loading half of the add-in object. OnConnection keeps the automation objects, registers the
 * ForkDbg command, creates the tool window that holds FormControl and hooks the end-of-debugging
 * event. InitializeTheAddin readies each debugging session: it drops the last session's tree and
 * starts getCurrentProcThread, which waits for the debugged process and, by the type of its
 * executable, starts SkipPosixThread or MixedModeConnectThread or marks it as pure Windows.
 */
using System;
using System.Reflection;
using Extensibility;
using EnvDTE;
using EnvDTE80;
using Thread = System.Threading.Thread;

namespace VSAddin
{
	public partial class Connect
	{
        /// <summary>Implements the OnConnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being loaded.</summary>
        /// <param term='application'>Root object of the host application.</param>
        /// <param term='connectMode'>Describes how the Add-in is being loaded.</param>
        /// <param term='addInInst'>Object representing this Add-in.</param>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            applicationObject = (DTE2)application;
            addInInstance = (AddIn)addInInst;

            object[] contextGUIDS = new object[] { };
            try
            {
                ((Commands2)applicationObject.Commands).AddNamedCommand2(addInInstance, "ForkDbg", "ForkDbg",
                    "Turns fork debugging on for the debugged POSIX process", true, 59, ref contextGUIDS);
            }
            catch (ArgumentException)
            {
                // The command exists already, registered by an earlier load.
            }

            if (windowToolWindow == null)
            {
                windowToolWindow = (Window2)((Windows2)applicationObject.Windows).CreateToolWindow2(addInInstance,
                    Assembly.GetExecutingAssembly().Location, "VSAddin.FormControl", "PosixPID (NativePID) [EXE Path]",
                    "{6A1D3E52-8C4B-4F0E-9B7D-2E5F8A0C4D13}", ref windowControlObj);
                processListControl = (FormControl)windowControlObj;
            }

            debuggerEvents = applicationObject.Events.DebuggerEvents;
            debuggerEvents.OnEnterDesignMode += new _dispDebuggerEvents_OnEnterDesignModeEventHandler(debuggerEvents_OnEnterDesignMode);
            InitializeTheAddin();
        }

        /// <summary>
        /// Readies the next session: the last tree goes, so Exec can start a new one, and
        /// getCurrentProcThread waits for the next debugged process.
        /// </summary>
        private void InitializeTheAddin()
        {
            if (processListControl.treeView1 != null)
            {
                processListControl.treeView1.Dispose();
                processListControl.treeView1 = null;
            }
            thunkedDebugee = false;
            thunkedDebugeePID = 0;

            getCurrentProcThread = new Thread(GetCurrentProc);
            getCurrentProcThread.IsBackground = true;
            getCurrentProcThread.Start();
        }

        /// <summary>
        /// Polls until a process is being debugged, then acts on the type of its executable.
        /// </summary>
        private void GetCurrentProc()
        {
            EnvDTE.Process current;
            while ((current = applicationObject.Debugger.CurrentProcess) == null)
                Thread.Sleep(100);

            int type = Connect.NativeMethods.TypeOfTheExecutable(current.Name);
            pureWinProcess = (type == PURE_WINDOWS);
            if (type == MIXED_MODE)
            {
                mixedmode_connect_thread = new Thread(MixedModeConnectThread);
                mixedmode_connect_thread.IsBackground = true;
                mixedmode_connect_thread.Start();
            }
            else if (type == PURE_POSIX)
            {
                skipposix_thread = new Thread(SkipPosixThread);
                skipposix_thread.IsBackground = true;
                skipposix_thread_running = true;
                skipposix_thread.Start();
            }
        }
    }
}
