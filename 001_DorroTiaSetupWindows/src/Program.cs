/*
 * Starts the Windows installer: sets up diagnostics, holds a single-instance handle for the whole
 * run, then shows SetupWindow; start-up failures are logged, shown and end with exit code 2.
 */
using System;
using System.IO;
using System.Windows;
using DorroTia.Client.Contracts;
using DorroTia.Setup.Core;
namespace DorroTia.Setup.Windows;
static class Program {
    [STAThread]
    static void Main(string[] args) {
        LocalDiagnostics.Initialize("setup",Path.Combine(DorroTiaProductPaths.UserRoot,"Diagnostics")); try {
            // A null handle is treated as another installer running, so the user is told and the
            // process exits with code 1.
            using var mutex=SetupPlanner.OpenInstance(Array.IndexOf(args,"--setup-worker")>=0,"Global\\DorroTia.Setup"); if(mutex is null){MessageBox.Show("已有星渡安装器正在运行，请关闭后再试。","星渡安装"); Environment.ExitCode=1; return;}
            Application app=new(); app.DispatcherUnhandledException += (_,e) => LocalDiagnostics.Error("setup.dispatch","Installer UI operation failed",e.Exception);
            // SetupWindow receives the argument after --uninstall-root, or null without that flag.
            int i=Array.IndexOf(args,"--uninstall-root"); app.Run(new SetupWindow(i>=0?args[i+1]:null));
        } catch(Exception ex) {LocalDiagnostics.Error("setup.start","Installer could not start",ex); MessageBox.Show("安装程序无法启动。\n\n"+ex.Message,"星渡"); Environment.ExitCode=2;}
    }
}
