/*
 * Shows a tree of the processes being followed and drives the debugger from notifications sent by
 * the native POSIX subsystem library. InitializeTreeView builds a new tree holding only the root
 * process, then starts BackgroundWork on a thread-pool thread. That loop waits for each
 * notification and attaches or detaches debugger processes through Connect.applicationObject. It
 * then posts node changes to the UI thread, where InsertChild and DeleteChild run. The loop stops
 * once Connect.CanDisposeForm returns true, and it shares the static waitingToAttach and
 * disposeForm flags with Connect.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using EnvDTE;
using EnvDTE80;
using System.Globalization;


namespace VSAddin
{
	/// <summary>
	/// Description of FormControl.
	/// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class FormControl : System.Windows.Forms.UserControl
	{
        /// <summary>
        /// Command codes matched against NotifyInfo_t.command in BackgroundWork; they have the same
        /// values as the matching constants in Connect.
        /// </summary>
        private const int NEW_ATTACH = 0;
        private const int PROCESS_EXIT = 1;
        private const int THREAD_EXIT = 2;
        private const int PARENT_DETACH = 3;

        /// <summary>
        /// Stays null until InitializeTreeView runs; Connect.Exec turns fork debugging on only
        /// while it is null.
        /// </summary>
        public System.Windows.Forms.TreeView treeView1;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Connection type sent with RequestToPSXSS after a parent detach; it has the same value as
        /// Connect.FORK_DBG.
        /// </summary>
        private int FORK_DBG = 2;

		/// <summary>
		/// Sets only the name, caption and size; the tree itself is created later by
		/// InitializeTreeView.
		/// </summary>
		public FormControl()
		{
            this.SuspendLayout();
            this.Name = "Form1";
            this.Text = "PosixPID (NativePID) [EXE Path]";
            this.Size = new System.Drawing.Size(632, 150);
            this.ResumeLayout(false);
		}

        private void treeView1_AfterSelect(object sender, TreeViewEventArgs e)
        {

        }

        private void Form1_Load(object sender, System.EventArgs e)
        {
            
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Replaces any earlier tree with a new one that holds only the root and starts the
        /// notification loop, so it runs once per fork-debugging session. Each node's Name is the
        /// native PID string, and that is the key Find uses later. For example, native 4120 with
        /// POSIX 5 gives Name "4120" and Text "5( native: 4120) [ name ]".
        /// </summary>
        public void InitializeTreeView(int root_nat_pid, int root_psx_pid)
        {
            TreeNode root = new TreeNode(root_nat_pid.ToString(NumberFormatInfo.CurrentInfo));
            if (treeView1 != null)
                treeView1.Dispose();

            this.treeView1 = new System.Windows.Forms.TreeView();
            this.SuspendLayout();
            this.treeView1.Location = new System.Drawing.Point(13, 13);
            this.treeView1.Name = "treeView1";
            this.treeView1.Dock = System.Windows.Forms.DockStyle.Fill;
            
            root.Name = root_nat_pid.ToString(NumberFormatInfo.CurrentInfo);
            // getProcName returns "none" when the PID is not among the debugged processes.
            root.Text = root_psx_pid.ToString(NumberFormatInfo.CurrentInfo) + "( native: " + root_nat_pid.ToString(NumberFormatInfo.CurrentInfo) + ") [ " + Connect.getProcName(root_nat_pid) + " ]";
            treeView1.Nodes.AddRange(new TreeNode[] {root});
            this.treeView1.Size = new System.Drawing.Size(267, 247);
            this.treeView1.TabIndex = 0;
            this.treeView1.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeView1_AfterSelect);
            
            this.Controls.Add(this.treeView1);

            // Load gets one more handler each time this runs.
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);

            // Launch the background worker
            BackgroundWorkDelegate bw = new BackgroundWorkDelegate(BackgroundWork);
            // BeginInvoke runs BackgroundWork on a thread-pool thread and returns at once, so the
            // UI thread never blocks in the notification loop.
            bw.BeginInvoke(root_nat_pid, root_psx_pid, null, null);
            
        }

        /// <summary>
        /// Runs on the UI thread, posted there by InsertNodeToTree. The child goes under the first
        /// node whose Name equals the parent's native PID, searched across the whole tree; if no
        /// such node exists, the child is not added.
        /// </summary>
        public void InsertChild(int parent_nat, int parent_psx, int child_nat, int child_psx)
        {
            TreeNode new_child = new TreeNode("child");
            new_child.Name = child_nat.ToString(NumberFormatInfo.CurrentInfo);
            new_child.Text = child_psx.ToString(NumberFormatInfo.CurrentInfo) + "( native: " + child_nat.ToString(NumberFormatInfo.CurrentInfo) + ") [ " + Connect.getProcName(child_nat) + " ]";
            
            TreeNode[] parent_nodes;


            parent_nodes = treeView1.Nodes.Find(parent_nat.ToString(NumberFormatInfo.CurrentInfo), true);
            foreach (TreeNode parent in parent_nodes)
            {
                parent.Nodes.Add(new_child);
                break;
            }
            
            // Expands every level so a new child is visible whatever its depth.
            treeView1.ExpandAll();
            treeView1.Refresh();
        }

        /// <summary>
        /// A process with no child nodes is removed from the tree. One that still has children is
        /// kept and marked " --&gt; terminated" so its descendants stay in place. A root with no
        /// children is left unchanged, and only the first node matching the native PID is handled.
        /// </summary>
        public void DeleteChild(int parent_nat, int parent_psx, int child_nat, int child_psx)
        {
            TreeNode[] child_nodes;

            child_nodes = treeView1.Nodes.Find(child_nat.ToString(NumberFormatInfo.CurrentInfo), true);
            foreach (TreeNode child in child_nodes)
            {
                if (child.Nodes.Count == 0)
                {
                    if (child.Parent == null)
                        break;

                    else
                        child.Parent.Nodes.Remove(child);
                    break;
                }
                
                else
                {
                    child.Text += " --> terminated";
                    break;
                }
            }

            treeView1.Refresh();           
        }

        /// <summary>
        /// Handles one notification per pass until Connect sets disposeForm. The stop flag is
        /// checked only after WaitForNotification returns, so the loop ends on the first
        /// notification after the flag is set.
        /// </summary>
        private void BackgroundWork(int root_nat_pid, int root_psx_pid)
        {
            FormControl.NotifyInfo_t info = new FormControl.NotifyInfo_t();
            FormControl.NotifyInfo_t info_fdc = new FormControl.NotifyInfo_t();
            while (!Connect.CanDisposeForm())
            {
                // Clears the fields so each pass starts from zero; a command of 0 is NEW_ATTACH.
                info.Debugee_nat_pid = 0;
                info.Debugee_psx_pid = 0;
                info.Debugee_nat_ppid = 0;
                info.Debugee_psx_ppid = 0;
                info.command = 0;

                FormControl.NativeMethods.WaitForNotification(ref info);

                // The list of local processes is taken once per notification, before the command
                // is handled.
                EnvDTE.Processes local_processes = Connect.applicationObject.Debugger.LocalProcesses;

                EnvDTE.Processes debugee_list;
                bool child_found;
                switch (info.command)
                {
                    case PROCESS_EXIT:
                        this.RemoveNodeFromTree(info.Debugee_nat_ppid, info.Debugee_psx_ppid, info.Debugee_nat_pid, info.Debugee_psx_pid);
                        break;

                    // If the process is already being debugged, it is detached, removed from the
                    // tree and handed back through RequestToPSXSS with its parent fields zeroed.
                    // Otherwise it is attached as a local process and added under its parent.
                    case PARENT_DETACH:
                        debugee_list = Connect.applicationObject.Debugger.DebuggedProcesses;
                        child_found = false;
                        foreach (Process debugee in debugee_list)
                        {
                            if (debugee.ProcessID == info.Debugee_nat_pid)
                            {
                                info_fdc.Debugee_nat_pid = info.Debugee_nat_pid;
                                info_fdc.Debugee_psx_pid = info.Debugee_psx_pid;
                                info_fdc.Debugee_nat_ppid = 0;
                                info_fdc.Debugee_psx_ppid = 0;
                                // Set before Detach so that
                                // Connect.debuggerEvents_OnEnterDesignMode, which runs on the
                                // detach, does not set disposeForm and end this loop.
                                Connect.SetWaitingToAttach(true);
                                debugee.Detach(false);
                                this.RemoveNodeFromTree(info.Debugee_nat_ppid, info.Debugee_psx_ppid, info.Debugee_nat_pid, info.Debugee_psx_pid);
                                FormControl.NativeMethods.RequestToPSXSS(FORK_DBG, ref info_fdc);
                                child_found = true;
                                break;
                            }
                        }

                        if (child_found == false)
                        {
                            foreach (Process local in local_processes)
                            {

                                if (local.ProcessID == info.Debugee_nat_pid)
                                {
                                    try
                                    {
                                        local.Attach();
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    this.InsertNodeToTree(info.Debugee_nat_ppid, info.Debugee_psx_ppid, info.Debugee_nat_pid, info.Debugee_psx_pid);
                                    break;
                                }
                            }
                            // Shows the debugger's Processes window after the attach.
                            Connect.applicationObject.ExecuteCommand("Debug.Processes", "");
                        }
                        break;

                    // Attaches to the local process with the notified native PID. A failed Attach
                    // is ignored, but the node is still added to the tree. waitingToAttach is
                    // cleared even when the process has ended meanwhile, so a handoff always ends.
                    case NEW_ATTACH:
                        foreach (Process debugee in local_processes)
                        {
                            if (debugee.ProcessID == info.Debugee_nat_pid)
                            {
                                try
                                {
                                    debugee.Attach();
                                }
                                catch (Exception)
                                {
                                }
                                this.InsertNodeToTree(info.Debugee_nat_ppid, info.Debugee_psx_ppid, info.Debugee_nat_pid, info.Debugee_psx_pid);
                            }
                        }
                        Connect.SetWaitingToAttach(false);
                        Connect.applicationObject.ExecuteCommand("Debug.Processes", "");
                        break;
                }
            }
        }

        /// <summary>
        /// Posts DeleteChild to the UI thread without waiting. Calls from BackgroundWork come from
        /// a pool thread, where InvokeRequired is true.
        /// </summary>
        private void RemoveNodeFromTree(int parent_nat, int parent_psx, int child_nat, int child_psx)
        {
            if (treeView1 == null)
                return;

            if (this.treeView1.InvokeRequired)
            {
                FormControl.RemoveChildDelegate d = new FormControl.RemoveChildDelegate(this.DeleteChild);
                this.BeginInvoke(d, parent_nat, parent_psx, child_nat, child_psx);
                return;
            }
        }

        /// <summary>
        /// Posts InsertChild to the UI thread without waiting, the same way RemoveNodeFromTree
        /// posts DeleteChild.
        /// </summary>
        private void InsertNodeToTree(int parent_nat, int parent_psx, int child_nat, int child_psx)
        {
            if (this.treeView1.InvokeRequired)
            {
                FormControl.InsertChildDelegate d = new FormControl.InsertChildDelegate(this.InsertChild);
                this.BeginInvoke(d, parent_nat, parent_psx, child_nat, child_psx);
                return;
            }
        }

        /// <summary>
        /// P/Invoke entry points in posixsscom.dll; BackgroundWork treats WaitForNotification as a
        /// blocking wait for the next event.
        /// </summary>
        private class NativeMethods
        {
            [DllImport("posixsscom.dll")]
            public static extern void WaitForNotification(ref FormControl.NotifyInfo_t info);

            [DllImport("posixsscom.dll")]
            public static extern void RequestToPSXSS(int connection_type, ref FormControl.NotifyInfo_t info);

            private NativeMethods()
            {
            }
        }

        private delegate void BackgroundWorkDelegate(int root_nat_pid, int root_psx_pid);

        delegate void InsertChildDelegate(int parent_nat, int parent_psx, int child_nat, int child_psx);

        /// <summary>
        /// Passed by ref to native code: five ints in declaration order, the same layout as
        /// Connect.NotifyInfo_t.
        /// </summary>
        private struct NotifyInfo_t
        {
            public int command;
            public int Debugee_nat_pid;
            public int Debugee_psx_pid;
            public int Debugee_nat_ppid;
            public int Debugee_psx_ppid;
        }

        delegate void RemoveChildDelegate(int parent_nat, int parent_psx, int child_nat, int child_psx);        
    }
}
