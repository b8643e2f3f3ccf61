/*
 * Finds app\RealOverride.ps1 next to the executable and runs it in an in-process PowerShell
 * runspace on the STA main thread. The script gets the exe path as a variable and -TakeOver when
 * that argument is given. A missing script or a startup exception is logged and shown in a message
 * box, with exit code 2 or 1. Errors the script writes to its error stream are only appended to a
 * size-capped log under local app data.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

// Source of the tiny program that RealOverride.exe is built from.
static class RealOverrideLauncher
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    [STAThread]
    static int Main(string[] args)
    {
        // Path of the running launcher; its folder is the root that holds 'app'.
        string exe = typeof(RealOverrideLauncher).Assembly.Location;
        string root = Path.GetDirectoryName(exe);
        string app = Path.Combine(root, "app");
        string script = Path.Combine(app, "RealOverride.ps1");
        bool takeOver = false;
        foreach (string arg in args)
        {
            // Matched in any position and without regard to case; all other arguments are ignored.
            if (string.Equals(arg, "-TakeOver", StringComparison.OrdinalIgnoreCase)) takeOver = true;
        }

        if (!File.Exists(script))
        {
            Fail("The 'app' folder is missing next to RealOverride.exe.\n\nKeep RealOverride.exe in the RealOverride folder, next to the 'app' and 'data' folders.", null);
            // Exit code 2 marks a missing script, 1 a startup failure and 0 a completed run.
            return 2;
        }

        try
        {
            return Run(exe, script, takeOver);
        }
        catch (Exception ex)
        {
            Fail("RealOverride could not start.", ex);
            return 1;
        }
    }

    // A separate method on purpose: the PowerShell types are only resolved once this method runs,
    // so a failure to load them lands in Main's catch.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static int Run(string exe, string script, bool takeOver)
    {
        System.Management.Automation.Runspaces.InitialSessionState state = System.Management.Automation.Runspaces.InitialSessionState.CreateDefault();
        // Bypass applies only to this session state, so the execution-policy check cannot block
        // the script.
        state.ExecutionPolicy = Microsoft.PowerShell.ExecutionPolicy.Bypass;
        // The script can read this value as $RealOverrideExe.
        state.Variables.Add(new System.Management.Automation.Runspaces.SessionStateVariableEntry(
            "RealOverrideExe", exe, "Path of RealOverride.exe"));

        System.Reflection.Assembly launcher = typeof(RealOverrideLauncher).Assembly;
        // Loads this launcher assembly into the session so the script can use its types.
        state.Assemblies.Add(new System.Management.Automation.Runspaces.SessionStateAssemblyEntry(launcher.FullName, launcher.Location));

        System.Management.Automation.Runspaces.Runspace runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace(state);
        try
        {
            // Runs the pipeline on Main's own thread, which [STAThread] makes STA.
            runspace.ThreadOptions = System.Management.Automation.Runspaces.PSThreadOptions.UseCurrentThread;
            // PowerShellStandard.Library's Runspace lacks ApartmentState; Windows PowerShell's has it.
            runspace.GetType().GetProperty("ApartmentState").SetValue(runspace, System.Threading.ApartmentState.STA, null);
            runspace.Open();
            using (System.Management.Automation.PowerShell ps = System.Management.Automation.PowerShell.Create())
            {
                ps.Runspace = runspace;
                ps.AddCommand(script);
                if (takeOver) { ps.AddParameter("TakeOver"); }

                // Non-terminating errors are collected in Streams.Error, not thrown. Terminating
                // errors throw into Main's catch. The run still returns 0 after logging errors.
                ps.Invoke();
                System.Text.StringBuilder diag = new System.Text.StringBuilder();
                foreach (object e in ps.Streams.Error) { diag.AppendLine(Convert.ToString(e)); }
                if (diag.Length > 0) { Log(diag.ToString()); }
            }
        }
        finally
        {
            // Errors during disposal are ignored so they cannot replace Run's result or an
            // exception already in flight.
            try { runspace.Dispose(); } catch { }
        }
        return 0;
    }

    static void Log(string text)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RealOverride");
            Directory.CreateDirectory(dir);
            string log = Path.Combine(dir, "launcher.log");
            // Once the log passes 256 KiB it is deleted and started fresh by the append below.
            if (File.Exists(log) && new FileInfo(log).Length > 256 * 1024) { File.Delete(log); }
            // Local time to the second, then the text with trailing whitespace removed.
            File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text.TrimEnd() + Environment.NewLine);
        }
        catch { }
    }

    static void Fail(string message, Exception ex)
    {
        // The box shows only the exception's type and message; the full ToString, with the stack
        // trace, goes to the log.
        string detail = ex == null ? "" : "\n\n" + ex.GetType().Name + ": " + ex.Message;
        Log(message + (ex == null ? "" : " " + ex.ToString()));
        // 0x10 shows an error icon with an OK button. The owner is IntPtr.Zero, so the box has no
        // parent window.
        MessageBoxW(IntPtr.Zero, message + detail + "\n\nIf this keeps happening, use 'Start RealOverride.bat' instead and send %LOCALAPPDATA%\\RealOverride\\launcher.log.", "RealOverride", 0x10);
    }
}
