/*
 * The add-in's jobs, with the add-in loaded by the Visual Studio stand-in (stubs/VSHost) as Visual
 * Studio loads it and the subsystem's library played by stubs/posixsscom: notifications go into its
 * pipe, and the processes are real ones. One host serves all tests, one at a time, since the
 * add-in's state is static; each test's session ends in Dispose, and a running notification loop
 * is woken so that it ends before the next session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using EnvDTE;
using VSAddin;
using VSHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ForkDbgTests : IDisposable
{
    /// <summary>
    /// Host.AddNamedCommand2 joins the add-in's ProgID and the short name, so this full name is
    /// what ExecuteCommand and QueryStatus must be given.
    /// </summary>
    private const string ForkDbg = "VSAddin.Connect.ForkDbg";
    /// <summary>
    /// The path includes this test process's ID, so it differs between test processes; StartHost
    /// puts it in PSXSS_PIPE before the add-in is loaded.
    /// </summary>
    private static readonly string Pipe = Path.Combine(Path.GetTempPath(), "psxss-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so the host and its loaded add-in are
    /// kept in a static field and made once.
    /// </summary>
    private static readonly Host host = StartHost();
    /// <summary>
    /// Processes started by this test; Dispose kills those still running.
    /// </summary>
    private readonly List<System.Diagnostics.Process> sleepers = new List<System.Diagnostics.Process>();

    /// <summary>
    /// The host must be made on the thread that then runs Application.Run, because its constructor
    /// creates the Ui handle there and Automation marshals every later call to that thread; the
    /// event holds the caller until Load has finished, so made is set when it is returned.
    /// </summary>
    private static Host StartHost()
    {
        Environment.SetEnvironmentVariable("PSXSS_PIPE", Pipe);
        Host made = null;
        ManualResetEvent ready = new ManualResetEvent(false);
        System.Threading.Thread ui = new System.Threading.Thread(() =>
        {
            made = new Host();
            made.Load(Path.Combine(Path.GetDirectoryName(typeof(Host).Assembly.Location), "VSAddin.AddIn"));
            ready.Set();
            Application.Run();
        });
        ui.IsBackground = true;
        ui.Start();
        ready.WaitOne();
        return made;
    }

    /// <summary>
    /// Runs the read on the host's UI thread and casts back, since Automation.OnUi returns object.
    /// </summary>
    private static T OnUi<T>(Func<T> read) => (T)Automation.OnUi(() => read());
    /// <summary>
    /// Splits the line as the command window does, so "VSAddin.Connect.ForkDbg on" gives the
    /// command name and "on" as its argument.
    /// </summary>
    private static void Run(string line) { string[] command = Host.Split(line); host.DTE.ExecuteCommand(command[0], command[1]); }
    /// <summary>
    /// Null while no session has turned fork debugging on, since InitializeTheAddin disposes the
    /// tree and clears the field; several tests rely on Assert.Null(Tree) to show that.
    /// </summary>
    private static TreeView Tree => OnUi(() => ((FormControl)host.ToolControl).treeView1);
    /// <summary>
    /// TreeNodeCollection.Find matches node keys at any depth, here the pid's decimal text; gives
    /// null when there is no tree or no such node.
    /// </summary>
    private static TreeNode Node(int pid) => OnUi(() => Tree?.Nodes.Find(pid.ToString(), true).FirstOrDefault());
    private static bool Debugged(int pid) => OnUi(() => host.Debugged.Exists(p => p.ProcessID == pid));

    /// <summary>
    /// Polls up to 100 times at 100 ms, about ten seconds, then asserts once more, so a condition
    /// that never holds fails the test instead of hanging it.
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++)
            System.Threading.Thread.Sleep(100);
        Assert.True(condition());
    }

    /// <summary>Writes "command pid pid ppid ppid" to the subsystem's pipe.</summary>
    private static void Notify(int command, int pid, int psx_pid, int ppid)
    {
        // The pipe file may not exist yet, so this waits for it, within WaitFor's limit, before
        // each write.
        WaitFor(() => File.Exists(Pipe));
        using (StreamWriter pipe = new StreamWriter(Pipe))
            pipe.Write(command + " " + pid + " " + psx_pid + " " + ppid + " " + ppid + "\n");
    }

    /// <summary>
    /// A real process stands for each forked child, because DebuggedProcess.Attach throws for a pid
    /// that is not running.
    /// </summary>
    private int Sleeper()
    {
        sleepers.Add(System.Diagnostics.Process.Start("/bin/sleep", "60"));
        return sleepers.Last().Id;
    }

    /// <summary>Starts debugging the program and gives the add-in time to see its type.</summary>
    private static int StartDebugging(string program)
    {
        // Debug.Start adds the new process to an empty Debugged list, so index 0 is its pid; the
        // half-second sleep gives GetCurrentProc, which polls every 100 ms, time to see it and
        // read its type.
        Run("Debug.Start " + program);
        System.Threading.Thread.Sleep(500);
        return OnUi(() => host.Debugged[0].ProcessID);
    }

    /// <summary>A session of the POSIX program sleep with fork debugging on.</summary>
    private static int ForkDbgSession()
    {
        int root = StartDebugging("/bin/sleep 60");
        Run(ForkDbg + " on");
        return root;
    }

    /// <summary>A copy of a Windows program (a .NET one, run by Mono), naming posixsscom.dll when mixed.</summary>
    private static string WindowsProgram(string name, string names)
    {
        string program = Path.Combine(Path.GetTempPath(), name);
        // Copies Mono's csharp.exe over any earlier copy, so each call starts from the plain
        // executable before the text is appended; an empty names leaves the copy unchanged.
        File.Copy(Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "csharp.exe"), program, true);
        File.AppendAllText(program, names);
        return program;
    }

    /// <summary>Ends the process when the debugger next leaves run mode, as a process may end during a handoff.</summary>
    private static void EndOnDetach(System.Diagnostics.Process process)
    {
        _dispDebuggerEvents_OnEnterDesignModeEventHandler end = null;
        // The handler removes itself first, so it ends the process only once; WaitForExit makes
        // sure the process has ended before control returns to whatever raised the event.
        end = reason => { host.OnEnterDesignMode -= end; process.Kill(); process.WaitForExit(); };
        // Subscribed on the UI thread, where Host raises OnEnterDesignMode from its timer and from
        // commands.
        OnUi(() => { host.OnEnterDesignMode += end; return 0; });
    }

    /// <summary>A session with fork debugging on, stopped: its end takes the tree away and wakes its loop.</summary>
    private static void AssertASessionEnds()
    {
        System.Threading.Thread.Sleep(500);
        ForkDbgSession();
        // Debug.StopDebugging raises OnEnterDesignMode inside ExecuteCommand, so by the time the
        // assert runs the tree has already been taken away.
        Run("Debug.StopDebugging");
        Assert.Null(Tree);
        Notify(2, 0, 0, 0);
    }

    public void Dispose()
    {
        System.Threading.Thread.Sleep(300);
        // Read before stopping, because stopping takes the tree away; a tree at this point means a
        // notification loop is running and must be woken.
        bool loopRunning = Tree != null;
        if (OnUi(() => host.Debugged.Count) > 0)
            Run("Debug.StopDebugging");
        if (loopRunning)
            Notify(2, 0, 0, 0);
        System.Threading.Thread.Sleep(300);
        foreach (System.Diagnostics.Process sleeper in sleepers)
            if (!sleeper.HasExited)
                sleeper.Kill();
    }

    [Fact]
    public void LoadingRegistersTheCommandAndCreatesTheToolWindow()
    {
        // The host's list is copied on the UI thread, so Assert.Contains does not iterate it while
        // the UI thread might change it.
        Assert.Contains(ForkDbg, OnUi(() => host.Registered.ToList()));
        Assert.IsType<FormControl>(host.ToolControl);
        Assert.Equal("PosixPID (NativePID) [EXE Path]", OnUi(() => host.ToolWindow.Text));
    }

    [Fact]
    public void QueryStatusEnablesForkDbgAlone()
    {
        vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
        object text = null;
        host.AddIn.QueryStatus(ForkDbg, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
        Assert.Equal(vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled, status);

        // Both calls share status, so the assert passes only if the ForkDbg query asking for a
        // name leaves it unsupported, or if the query for the unknown command sets it back to
        // unsupported.
        status = vsCommandStatus.vsCommandStatusUnsupported;
        host.AddIn.QueryStatus(ForkDbg, vsCommandStatusTextWanted.vsCommandStatusTextWantedName, ref status, ref text);
        host.AddIn.QueryStatus("VSAddin.Connect.Other", vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
        Assert.Equal(vsCommandStatus.vsCommandStatusUnsupported, status);
    }

    [Fact]
    public void ForkDbgOnShowsTheDebuggedProcess()
    {
        int root = ForkDbgSession();
        // The node text is built from the POSIX pid, the native pid and the executable path; for
        // sleep with pid 1234 it is "1234( native: 1234) [ /bin/sleep ]".
        Assert.Equal(root + "( native: " + root + ") [ /bin/sleep ]", Node(root).Text);
        Assert.True(OnUi(() => host.ToolWindow.Visible));
    }

    [Fact]
    public void ForkDbgDoesNothingWithoutAPosixProcessOrOnAnotherArgumentOrTwice()
    {
        // No process is being debugged yet, so this ForkDbg on must leave no tree.
        Run(ForkDbg + " on");
        Assert.Null(Tree);

        StartDebugging("/bin/sleep 60");
        object off = "off", varOut = null;
        bool handled = false;
        OnUi(() => { host.AddIn.Exec(ForkDbg, vsCommandExecOption.vsCommandExecOptionDoDefault, ref off, ref varOut, ref handled); return 0; });
        Assert.True(handled);
        Assert.Null(Tree);

        // Calling on a second time must keep the same TreeView object, not replace it.
        Run(ForkDbg + " on");
        TreeView first = Tree;
        Run(ForkDbg + " on");
        Assert.Same(first, Tree);
    }

    [Fact]
    public void AForkedChildIsAttachedUnderItsParent()
    {
        int root = ForkDbgSession(), child = Sleeper();
        // Reports child as forked from root; it must appear under root's node and also be
        // attached.
        Notify(0, child, child, root);
        WaitFor(() => Node(child) != null);
        Assert.Same(Node(root), OnUi(() => Node(child).Parent));
        Assert.True(Debugged(child));
    }

    [Fact]
    public void AnEndedLeafIsRemovedAndAChildlessRootStays()
    {
        int root = ForkDbgSession(), child = Sleeper(), next = Sleeper();
        Notify(0, child, child, root);
        WaitFor(() => Node(child) != null);
        Notify(1, child, child, root);
        WaitFor(() => Node(child) == null);

        // The root is reported as ended while it has no children; once a later child appears, the
        // root's text must be unchanged, with no terminated mark.
        Notify(1, root, root, 0);
        Notify(0, next, next, root);
        WaitFor(() => Node(next) != null);
        Assert.Equal(root + "( native: " + root + ") [ /bin/sleep ]", Node(root).Text);
    }

    [Fact]
    public void AnEndedParentIsMarkedTerminatedAndKeepsItsChildren()
    {
        int root = ForkDbgSession(), child = Sleeper(), grandchild = Sleeper();
        Notify(0, child, child, root);
        Notify(0, grandchild, grandchild, child);
        WaitFor(() => Node(grandchild) != null);
        // Child still has a grandchild, so its node stays, marked terminated, instead of being
        // removed.
        Notify(1, child, child, root);
        WaitFor(() => Node(child).Text.EndsWith(" --> terminated"));
        Assert.Same(Node(child), OnUi(() => Node(grandchild).Parent));
    }

    [Fact]
    public void ParentDetachAttachesANewProcessAndHandsADebuggedOneBack()
    {
        int root = ForkDbgSession(), child = Sleeper();
        Notify(3, child, child, root);
        WaitFor(() => Node(child) != null);
        Assert.True(Debugged(child));

        // A second notice for the same pid, which is now debugged, must remove its node and leave
        // the process in the debugged list.
        Notify(3, child, child, root);
        WaitFor(() => Node(child) == null);
        WaitFor(() => Debugged(child));
    }

    [Fact]
    public void DetachingTheLastProcessForAHandoffKeepsTheSession()
    {
        int root = ForkDbgSession(), child = Sleeper();
        // Added so that Dispose kills it: after the detach it may be missing from Debugged, and
        // Debug.StopDebugging kills only the processes still listed there.
        sleepers.Add(System.Diagnostics.Process.GetProcessById(root));
        // Detaching the only debugged process empties the list, and Host.Detached then raises
        // OnEnterDesignMode; the session must survive that, since a fork follows.
        Notify(3, root, root, 0);
        Notify(0, child, child, root);
        WaitFor(() => Node(child) != null);
        Assert.True(Debugged(root));
    }

    [Fact]
    public void AHandoffWhoseProcessHasEndedEndsWithTheSession()
    {
        int root = ForkDbgSession();
        // Ends the root as soon as its detach raises OnEnterDesignMode, so the handoff finds no
        // process left.
        EndOnDetach(OnUi(() => host.Debugged[0].Started));
        Notify(3, root, root, 0);
        AssertASessionEnds();
    }

    [Fact]
    public void TheLauncherOfAPosixProgramIsSkipped()
    {
        int launcher = StartDebugging("/bin/sleep 60"), program = Sleeper();
        // The launcher is not started by Sleeper, so it is added here so that Dispose kills it.
        sleepers.Add(System.Diagnostics.Process.GetProcessById(launcher));
        // A notice with parent 0 marks the program as the launcher's replacement; it becomes the
        // first top-level node and the launcher is no longer debugged.
        Notify(0, program, program, 0);
        WaitFor(() => Node(program) != null);
        Assert.Same(Node(program), OnUi(() => Tree.Nodes[0]));
        Assert.False(Debugged(launcher));

        // The handoff keeps the session: no second wait for a launcher takes these notifications.
        System.Threading.Thread.Sleep(500);
        int child = Sleeper(), grandchild = Sleeper();
        Notify(0, child, child, program);
        Notify(0, grandchild, grandchild, child);
        WaitFor(() => Node(grandchild) != null);
    }

    [Fact]
    public void APosixProgramThatEndsBeforeItsAttachEndsTheHandoff()
    {
        int launcher = StartDebugging("/bin/sleep 60"), program = Sleeper();
        sleepers.Add(System.Diagnostics.Process.GetProcessById(launcher));
        // sleepers[0] is program, since Sleeper added it before the launcher was added, so program
        // ends when the launcher's detach raises OnEnterDesignMode, before program can be
        // attached.
        EndOnDetach(sleepers[0]);
        Notify(0, program, program, 0);
        AssertASessionEnds();
    }

    [Fact]
    public void AMixedModeProgramTurnsForkDbgOnWhenItConnects()
    {
        int root = StartDebugging(WindowsProgram("mixed.exe", "posixsscom.dll"));
        // The mixed-mode notice carries the POSIX pid, which turns fork debugging on without the
        // ForkDbg command.
        Notify(4, root, root, 0);
        WaitFor(() => Node(root) != null);
    }

    [Fact]
    public void AMixedModeNotificationWithoutAPosixPidDoesNothing()
    {
        int root = StartDebugging(WindowsProgram("mixed.exe", "posixsscom.dll"));
        // A POSIX pid of 0 must be ignored; after half a second there is still no tree.
        Notify(4, root, 0, 0);
        System.Threading.Thread.Sleep(500);
        Assert.Null(Tree);
    }

    [Fact]
    public void ForkDbgDoesNothingForAPureWindowsProgram()
    {
        // With no appended text, the copy is classed as pure Windows, so ForkDbg on must do
        // nothing.
        StartDebugging(WindowsProgram("windows.exe", ""));
        Run(ForkDbg + " on");
        Assert.Null(Tree);
    }

    [Fact]
    public void StoppingEndsTheSessionAndTheNextOneWorks()
    {
        AssertASessionEnds();

        // A second session after a stop must receive notifications again, which shows the earlier
        // loop was woken and ended.
        int root = ForkDbgSession(), child = Sleeper();
        Notify(0, child, child, root);
        WaitFor(() => Node(child) != null);
    }
}
