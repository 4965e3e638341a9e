/*
 * Add-in object that handles the ForkDbg command and turns fork debugging on for the process being
 * debugged. forkdbg_on picks the single debugged process, skipping a thunked one, and asks the
 * POSIX subsystem for its POSIX PID through ConnectToPSXSS. If it gets a PID, it fills
 * FormControl's tree, which starts the notification loop, and shows the tool window.
 * SkipPosixThread and MixedModeConnectThread wait on the native library from background threads
 * and then run the ForkDbg command with "on". The static disposeForm and waitingToAttach flags are
 * shared with FormControl's worker: the first ends its loop, and the second keeps a
 * detach-then-attach handoff from tearing the session down.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows.Forms;
using Extensibility;
using EnvDTE;
using EnvDTE80;
using System.Threading;
using System.Globalization;
using Thread = System.Threading.Thread;

namespace VSAddin
{
	/// <summary>The object for implementing an Add-in.</summary>
	/// <seealso class='IDTExtensibility2' />
	[System.Runtime.InteropServices.ComVisible(true)]
	public partial class Connect : IDTExtensibility2, IDTCommandTarget
	{
        /// <summary>
        /// Connection types for the native connect and request calls; the group after them holds
        /// the notification command codes that FormControl also matches.
        /// </summary>
        private const int SKIP_POSIX = 1;
        private const int FORK_DBG = 2;
        private const int REDIRECT_EXCEPTION = 3;
        private const int FORK_DBG_PARENT_DETACH = 4;
        private const int FORK_DBG_OFF = 5;
        private const int WAITFOR_CONNECT = 6;
        
        private const int NEW_ATTACH   = 0;
        private const int PROCESS_EXIT = 1;
        private const int THREAD_EXIT  = 2;
        private const int PARENT_DETACH = 3;
        private const int MIXEDMODE_CONNECT = 4;
        
        private const int PURE_POSIX = 1;
        private const int PURE_WINDOWS = 2;
        private const int MIXED_MODE = 3;

        private int  forkRoot_nat_pid; // keeps the native PID of the initial debugee process for future use.
        
        /// <summary>
        /// Set in SkipPosixThread when Detach throws; it lets forkdbg_on accept two debugged
        /// processes instead of one.
        /// </summary>
        private static bool thunkedDebugee; // indicates thunked debugee (debugee detached to native) is present.

        /// <summary>
        /// Holds the ProcessID of the process whose Detach failed in SkipPosixThread, and
        /// forkdbg_on skips the debugged process with this ID.
        /// </summary>
        private int thunkedDebugeePID;
        
        /// <summary>
        /// Static so FormControl's worker can read it through CanDisposeForm. forkdbg_on sets it
        /// false before the tree starts running, and debuggerEvents_OnEnterDesignMode sets it true when
        /// debugging ends.
        /// </summary>
        private static bool disposeForm; // indicates the Form can be disposed
        /// <summary>
        /// Written by both SkipPosixThread and MixedModeConnectThread, so whichever of them writes
        /// last sets its content.
        /// </summary>
        private NotifyInfo_t infoSP; // contains the debugee info of skip_posix debugee process

        private Thread skipposix_thread;
        /// <summary>
        /// Exec reads it to abort the thread, and SkipPosixThread clears it when it finishes.
        /// </summary>
        private Boolean skipposix_thread_running;

        private Thread mixedmode_connect_thread;

        private Thread getCurrentProcThread;

        /// <summary>
        /// Static and shared with forkdbg_on; Exec reads its treeView1, which is null until a
        /// session starts, to avoid starting a second one.
        /// </summary>
        private static FormControl processListControl;

        private object windowControlObj;

        private EnvDTE80.Window2 windowToolWindow;

        /// <summary>
        /// Static so FormControl can reach the debugger and run commands.
        /// </summary>
        public static DTE2 applicationObject;

        private AddIn addInInstance;

        static DebuggerEvents debuggerEvents;

        /// <summary>
        /// While true, the end-of-debugging event does not dispose the form. SkipPosixThread and
        /// FormControl's worker set it around a detach that is followed by an attach.
        /// </summary>
        private static bool waitingToAttach;

        /// <summary>
        /// While true, Exec never turns fork debugging on.
        /// </summary>
        private static bool pureWinProcess;

        /// <summary>Implements the constructor for the Add-in object. Place your initialization code within this method.</summary>
        public Connect()
        {
        }

        /// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
        /// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnDisconnection(Extensibility.ext_DisconnectMode disconnectMode, ref System.Array custom)
        {
        }

        /// <summary>Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification when the collection of Add-ins has changed.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />		
        public void OnAddInsUpdate(ref System.Array custom)
        {
        }

        /// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnStartupComplete(ref System.Array custom)
        {
        }

        /// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnBeginShutdown(ref System.Array custom)
        {
        }

        /// <summary>Implements the QueryStatus method of the IDTCommandTarget interface. This is called when the command's availability is updated</summary>
        /// <param term='commandName'>The name of the command to determine state for.</param>
        /// <param term='neededText'>Text that is needed for the command.</param>
        /// <param term='status'>The state of the command in the user interface.</param>
        /// <param term='commandText'>Text requested by the neededText parameter.</param>
        /// <seealso class='Exec' />
        public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
        {
            // Reports supported and enabled only for the full command name, and only when no text
            // is requested; every other query leaves status unchanged.
            if (neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone && 
                 commandName == "VSAddin.Connect.ForkDbg")
            {
                status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
                    return;
            }
        }

        /// <summary>Implements the Exec method of the IDTCommandTarget interface. This is called when the command is invoked.</summary>
        /// <param term='commandName'>The name of the command to execute.</param>
        /// <param term='executeOption'>Describes how the command should be run.</param>
        /// <param term='varIn'>Parameters passed from the caller to the command handler.</param>
        /// <param term='varOut'>Parameters passed from the command handler to the caller.</param>
        /// <param term='handled'>Informs the caller if the command was handled or not.</param>
        /// <seealso class='Exec' />
        public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
        {
            // Any command other than ForkDbg run with the default option returns with handled
            // false.
            handled = false;
            if (executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault && 
                commandName == "VSAddin.Connect.ForkDbg")
            {
                // Stops the SkipPosix wait thread first, so it cannot act after this command has
                // already run.
                if (skipposix_thread_running) // Kill the SkipPosixThread if it is running.
                {
                    skipposix_thread.Abort();
                    skipposix_thread_running = false;
                }

                // Compares varIn with "on", ignoring case; a null varIn counts as no argument.
                // Fork debugging starts only when no tree exists yet and the process is not marked
                // as pure Windows.
                if (String.Compare(Convert.ToString(varIn, CultureInfo.InvariantCulture), "on", true, CultureInfo.InvariantCulture) == 0 && 
                    processListControl.treeView1 == null
                    && !pureWinProcess)
                    {
                        forkdbg_on();
                    }

                // Reports the command as handled whatever argument was given.
                handled = true;
                return;
            }
        }

        //Actions on events
        private void debuggerEvents_OnEnterDesignMode(dbgEventReason Reason)
        {
            // A detach, a stop or the end of the program all count as the end of the session,
            // unless an attach is in progress.
            if (Reason == dbgEventReason.dbgEventReasonDetachProgram ||
                Reason == dbgEventReason.dbgEventReasonStopDebugging ||
                Reason == dbgEventReason.dbgEventReasonEndProgram)
            {
                if (waitingToAttach == false)
                {
                    // FormControl's loop checks this flag only after its next notification
                    // arrives, so it does not stop at once.
                    disposeForm = true;
                    InitializeTheAddin();
                }
            }
        }

        private class NativeMethods
        {
            [DllImport("posixsscom.dll")]
            public static extern void WaitForNotification(ref NotifyInfo_t info);

            [DllImport("posixsscom.dll")]
            public static extern int ConnectToPSXSS(int connection_type, ref NotifyInfo_t info);

            [DllImport("posixsscom.dll")]
            public static extern int TypeOfTheExecutable(string file);

            private NativeMethods()
            {
            }
        }

        private struct NotifyInfo_t
        {
            public int command;
            public int Debugee_nat_pid;
            public int Debugee_psx_pid;
            public int Debugee_nat_ppid;
            public int Debugee_psx_ppid;
        }

        /// <summary>
        /// Waits for a notification and then checks for exactly one debugged process and a local
        /// process with the notified native PID. If both hold, it detaches the debugged process,
        /// attaches to the notified one and runs ForkDbg with "on". waitingToAttach stays true
        /// across the handoff so the design-mode event from the detach does not dispose the form.
        /// If Detach throws, the old process is recorded as thunked so forkdbg_on can skip it.
        /// </summary>
        public void SkipPosixThread()
        {  
            infoSP = new NotifyInfo_t();
            Connect.NativeMethods.WaitForNotification(ref infoSP);  // Waits until the SkipPosix?Fork Debugee attaches to PSXSS.

            EnvDTE.Processes debuggedprocesses = Connect.applicationObject.Debugger.DebuggedProcesses;

            if (debuggedprocesses.Count == 1)
            {
                foreach (EnvDTE.Process debugee in debuggedprocesses)
                {
                    EnvDTE.Processes localprocesses =  Connect.applicationObject.Debugger.LocalProcesses;
                    foreach (EnvDTE.Process local in localprocesses)
                    {
                        if(infoSP.Debugee_nat_pid == local.ProcessID)
                        {
                            waitingToAttach = true;
                            try
                            {
                                debugee.Detach(false);
                            }
                            catch (Exception)
                            {
                                thunkedDebugee = true;
                                thunkedDebugeePID = debugee.ProcessID;
                            }
                            try
                            {
                                local.Attach();
                            }
                            catch (Exception)
                            {
                            }
                            waitingToAttach = false;
                            applicationObject.ExecuteCommand("Vsaddin.Connect.ForkDbg", "on");
                            break;
                        }
                    }
                }
            }

            // Cleared on every path, including when nothing matched, so Exec does not try to abort
            // a thread that has finished.
            skipposix_thread_running = false;
        }

        /// <summary>
        /// Waits for one notification and turns fork debugging on only if it carries a POSIX PID; a
        /// zero POSIX PID means it returns without acting.
        /// </summary>
        public void MixedModeConnectThread()
        {
            infoSP = new NotifyInfo_t();
            Connect.NativeMethods.WaitForNotification(ref infoSP);

            if (infoSP.Debugee_psx_pid == 0)
                return;

            applicationObject.ExecuteCommand("Vsaddin.Connect.ForkDbg", "on");
        }
 
        /// <summary>
        /// Accepts one debugged process, or two when a thunked debugee exists. With IDs 3000
        /// (thunked, thunkedDebugeePID 3000) and 3400 it picks 3400 and sends only the native PID, with the
        /// POSIX PID set to 0. The return value of ConnectToPSXSS is ignored, and success is judged
        /// by whether a POSIX PID was filled in.
        /// </summary>
        public void forkdbg_on()
        {
            EnvDTE.Processes debugged_processes = applicationObject.Debugger.DebuggedProcesses;
            NotifyInfo_t debugee_info = new NotifyInfo_t();

            if (debugged_processes.Count == 1 ||                                // Regular case.
                (debugged_processes.Count == 2 && thunkedDebugee))              // Thunked debugee is present.
            {
                foreach (EnvDTE.Process debugee in debugged_processes)
                {
                    if (debugee.ProcessID != thunkedDebugeePID)                 // Omit the thunked debugee.
                    {
                        forkRoot_nat_pid = debugee_info.Debugee_nat_pid = debugee.ProcessID;      
                        debugee_info.Debugee_psx_pid = 0;
                        Connect.NativeMethods.ConnectToPSXSS(FORK_DBG, ref debugee_info);  // Request connect to POSIX subsystem.
                        // No POSIX PID means no connection, so nothing is shown and disposeForm
                        // keeps its value.
                        if (debugee_info.Debugee_psx_pid == 0)
                        {
                            break;
                        }
 
                        // Cleared before InitializeTreeView starts the worker loop, so the loop keeps running.
                        disposeForm = false;
                        processListControl.InitializeTreeView(debugee.ProcessID, debugee_info.Debugee_psx_pid); // Initialize the PID tree and launch background worker thread.
                        processListControl.Visible = true;
                        windowToolWindow.Visible = true;
                        processListControl.Refresh();
                        break;
                    }
                }
            }
        }
  
        /// <summary>
        /// Looks through the debugged processes one by one and gives back the Name of the one with
        /// this ID. Returns "none" when the collection is null or no process matches, and
        /// FormControl uses the result in node labels.
        /// </summary>
        public static string getProcName(int pid)
        {//returns the processid's path for parent process
            EnvDTE.Processes debuggedProcesses = applicationObject.Debugger.DebuggedProcesses;
            if (debuggedProcesses == null)
                return "none";

            foreach (EnvDTE.Process process in debuggedProcesses)
            {
                if( process.ProcessID == pid)
                    return process.Name;
            }

            return "none";
        }

        /// <summary>
        /// Read by FormControl's worker loop as its stop condition.
        /// </summary>
        public static bool CanDisposeForm()
        {
            return disposeForm;
        }

        /// <summary>
        /// Lets FormControl's worker set the flag around its own detach and attach calls.
        /// </summary>
        public static void SetWaitingToAttach(bool val)
        {
            waitingToAttach = val;
        }

    } //end class
}
