/*
 * Stand-in for Visual Studio: the start. "mono VSHost.exe <program> [args]" loads the add-in that
 * VSAddin.AddIn beside it names, starts debugging the program, and runs each line of standard
 * input, "Command.Name [arguments]", as Visual Studio's Command Window does, until its end or "exit".
 */
using System;
using System.IO;
using System.Windows.Forms;
using EnvDTE80;
using Thread = System.Threading.Thread;

namespace VSHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Host host = new Host();
            host.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VSAddin.AddIn"));
            DTE2 dte = host.DTE;
            if (args.Length > 0)
                dte.ExecuteCommand("Debug.Start", string.Join(" ", args));
            Thread commandWindow = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "exit")
                {
                    string[] command = Host.Split(line);
                    try
                    {
                        if (command[0].Length > 0)
                            dte.ExecuteCommand(command[0], command[1]);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }
                host.Ui.Invoke(new MethodInvoker(Application.Exit));
            });
            commandWindow.IsBackground = true;
            commandWindow.Start();
            Application.Run();
        }
    }
}
