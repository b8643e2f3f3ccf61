/*
 * Gives a WPF window a global hotkey and some window and process helpers, keeps a rolling record
 * of frame times streamed by a child process, and scans a binary for a version string.
 * UETunerHotkey installs a low-level keyboard hook on its own message-loop thread and falls back
 * to RegisterHotKey, whose WM_HOTKEY arrives through an HwndSource hook. Presses from the hook,
 * WM_HOTKEY and ExternalPress all reach RaiseWithin on the window's dispatcher thread, where one
 * shared timestamp throttles them. UETunerFrameStats reads one CSV column from the child's stdout
 * into a lock-guarded 60-second queue, and FPS queries read time windows from it.
 * UETunerEngineScan reads a file in overlapping chunks on a low-priority thread and publishes its
 * answer through volatile fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Interop;
using System.Windows.Threading;

// UETuner's hotkey helpers.
// A low-level keyboard hook is tried first; RegisterHotKey is the fallback when the hook cannot be installed.
// Both paths funnel into one dispatcher so one press, from either source, raises one event.
public class UETunerHotkey
{
    private const int WM_HOTKEY = 0x0312;
    /// <summary>
    /// Id passed to RegisterHotKey and matched against wParam in WndProc; it lies in the
    /// 0x0000-0xBFFF range that applications may use.
    /// </summary>
    private const int HOTKEY_ID = 0x5554;
    /// <summary>
    /// Stops WM_HOTKEY from repeating while the key is held, so the fallback path fires once per
    /// press, as the hook path does through keyHeld.
    /// </summary>
    private const uint MOD_NOREPEAT = 0x4000;
    private const int WH_KEYBOARD_LL = 13;
    private const uint WM_QUIT = 0x0012;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_KEYUP = 0x0101;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_SYSKEYUP = 0x0105;
    private const uint VK_ESCAPE = 0x1B;

    private readonly IntPtr hwnd;
    private readonly Dispatcher dispatcher;
    private bool registered;
    /// <summary>
    /// True only while the hook path is the active binding; the hook thread reads it, hence
    /// volatile.
    /// </summary>
    private volatile bool armed;
    /// <summary>
    /// Target key and modifier bits, written by Register on the UI thread and read by HookCallback
    /// on the hook thread.
    /// </summary>
    private volatile uint wantVk;
    private volatile uint wantMods;
    /// <summary>
    /// Set when a matching key-down is accepted and cleared on its key-up, so auto-repeat key-downs
    /// are swallowed without raising Pressed again.
    /// </summary>
    private volatile bool keyHeld;
    /// <summary>
    /// Stopwatch ticks of the last Pressed; only RaiseWithin reads or writes it.
    /// </summary>
    private long lastRaise;
    private Thread hookThread;
    private uint hookThreadId;
    /// <summary>
    /// Keeps the hook delegate referenced so the garbage collector cannot collect it while native
    /// code still calls it.
    /// </summary>
    private LowLevelProc hookProc;
    private IntPtr hookHandle = IntPtr.Zero;
    /// <summary>
    /// When set, Escape presses are swallowed and raise EscapePressed, unless Escape is itself the
    /// hotkey.
    /// </summary>
    public volatile bool CatchEscape;
    /// <summary>
    /// Keeps the Escape branch active until the key-up of a swallowed key-down, even if CatchEscape
    /// is cleared while Escape is held.
    /// </summary>
    private volatile bool escHeld;
    public string LastError = "";

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")]
    public static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong32(IntPtr hWnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong32(IntPtr hWnd, int index, int value);
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelProc fn, IntPtr hMod, uint threadId);
    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);
    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG msg, IntPtr hWnd, uint min, uint max);
    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint threadId, uint msg, IntPtr wParam, IntPtr lParam);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string name);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, int infoClass, out int info, int length, out int returned);

    public event EventHandler Pressed;
    public event EventHandler EscapePressed;

    /// <summary>
    /// Register never leaves armed and registered both true, so at most one of "hook" and "hotkey"
    /// applies.
    /// </summary>
    public string Mode
    {
        get
        {
            if (armed) return "hook";
            return registered ? "hotkey" : "none";
        }
    }

    public bool IsRegistered
    {
        get { return armed || registered; }
    }

    /// <summary>
    /// Dispatcher.CurrentDispatcher captures the calling thread, so construct this on the window's
    /// UI thread; every hook press is marshalled there. Only handles that WPF owns have an
    /// HwndSource, and only those get the WndProc hook.
    /// </summary>
    public UETunerHotkey(IntPtr windowHandle)
    {
        hwnd = windowHandle;
        dispatcher = Dispatcher.CurrentDispatcher;
        HwndSource source = HwndSource.FromHwnd(windowHandle);
        if (source != null)
        {
            source.AddHook(WndProc);
        }
    }

    /// <summary>
    /// Returns true once either path is bound. Modifier bits use RegisterHotKey's layout, and
    /// CurrentMods produces the same layout. Example: Register(2, vk) on the hook path fires only
    /// when Ctrl alone is down; Ctrl+Shift gives 6 and does not match.
    /// </summary>
    public bool Register(uint modifiers, uint virtualKey)
    {
        Unregister();
        wantMods = modifiers;
        wantVk = virtualKey;
        // Clears a stale held state so a key still down from an earlier binding cannot block the
        // first press.
        keyHeld = false;
        if (StartHook())
        {
            armed = true;
            return true;
        }
        registered = RegisterHotKey(hwnd, HOTKEY_ID, modifiers | MOD_NOREPEAT, virtualKey);
        if (!registered)
        {
            LastError = "RegisterHotKey failed (" + Marshal.GetLastWin32Error().ToString() + ")";
        }
        return registered;
    }

    public void Unregister()
    {
        // Clearing armed stops hotkey matching but leaves the hook thread running, so Escape
        // catching continues; only Stop ends the thread.
        armed = false;
        if (registered)
        {
            UnregisterHotKey(hwnd, HOTKEY_ID);
            registered = false;
        }
    }

    /// <summary>
    /// WM_QUIT makes GetMessage return 0, so the hook thread leaves its loop and unhooks itself.
    /// Stop does not wait for that to finish.
    /// </summary>
    public void Stop()
    {
        Unregister();
        if (hookThread != null && hookThreadId != 0)
        {
            PostThreadMessage(hookThreadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
        }
        hookThread = null;
        hookThreadId = 0;
    }

    private bool StartHook()
    {
        // Reuses a hook thread that is already installed, so calling Register again does not start
        // a second hook.
        if (hookThread != null && hookHandle != IntPtr.Zero)
        {
            return true;
        }
        // Lets the caller wait until the new thread has tried SetWindowsHookEx.
        ManualResetEvent ready = new ManualResetEvent(false);
        hookThread = new Thread(() =>
        {
            // Stored from inside the thread because PostThreadMessage needs the native thread id,
            // not the managed one.
            hookThreadId = GetCurrentThreadId();
            hookProc = HookCallback;
            // A low-level hook is called on the installing thread, which must pump messages; the
            // loop below does that.
            hookHandle = SetWindowsHookEx(WH_KEYBOARD_LL, hookProc, GetModuleHandle("user32.dll"), 0);
            if (hookHandle == IntPtr.Zero)
            {
                LastError = "Keyboard hook failed (" + Marshal.GetLastWin32Error().ToString() + ")";
            }
            ready.Set();
            if (hookHandle == IntPtr.Zero)
            {
                return;
            }
            MSG msg;
            // The loop body is empty because hook callbacks are delivered while GetMessage waits.
            // A return of 0 (WM_QUIT) or -1 (error) ends the loop.
            while (GetMessage(out msg, IntPtr.Zero, 0, 0) > 0)
            {
            }
            UnhookWindowsHookEx(hookHandle);
            hookHandle = IntPtr.Zero;
        });
        hookThread.IsBackground = true;
        hookThread.Name = "UETuner keyboard";
        hookThread.Start();
        // Waits at most 2 seconds. If hookHandle is still zero after that, the hook is treated as
        // failed and Register falls back to RegisterHotKey.
        ready.WaitOne(2000);
        if (hookHandle == IntPtr.Zero)
        {
            hookThread = null;
            return false;
        }
        return true;
    }

    private static bool Down(int vk)
    {
        // The high bit of GetAsyncKeyState means the key is down at this moment.
        return (GetAsyncKeyState(vk) & 0x8000) != 0;
    }

    /// <summary>
    /// Example: Ctrl and Shift held gives 2 | 4 = 6. Either Win key sets 8.
    /// </summary>
    private uint CurrentMods()
    {
        uint mods = 0;
        if (Down(0x12)) mods |= 1;                  // Alt
        if (Down(0x11)) mods |= 2;                  // Ctrl
        if (Down(0x10)) mods |= 4;                  // Shift
        if (Down(0x5B) || Down(0x5C)) mods |= 8;    // Win
        return mods;
    }

    /// <summary>
    /// Runs on the hook thread. Returning 1 swallows the key; passing to CallNextHookEx lets other
    /// programs see it.
    /// </summary>
    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        try
        {
            if (nCode >= 0)
            {
                // vkCode is the first field of the structure lParam points to.
                uint vk = (uint)Marshal.ReadInt32(lParam);
                // This branch is skipped when Escape is the hotkey, so the hotkey branch below
                // handles it instead.
                if (vk == VK_ESCAPE && vk != wantVk && (CatchEscape || escHeld))
                {
                    int message = wParam.ToInt32();
                    if (message == WM_KEYDOWN || message == WM_SYSKEYDOWN)
                    {
                        // Auto-repeat downs of a held Escape are swallowed but raise nothing.
                        if (!escHeld)
                        {
                            escHeld = true;
                            dispatcher.BeginInvoke(new Action(RaiseEscape));
                        }
                        return new IntPtr(1);
                    }
                    if ((message == WM_KEYUP || message == WM_SYSKEYUP) && escHeld)
                    {
                        escHeld = false;
                        return new IntPtr(1);
                    }
                }
                if (armed && vk == wantVk)
                {
                    int message = wParam.ToInt32();
                    bool down = message == WM_KEYDOWN || message == WM_SYSKEYDOWN;
                    bool up = message == WM_KEYUP || message == WM_SYSKEYUP;
                    if (down)
                    {
                        if (keyHeld)
                        {
                            return new IntPtr(1);
                        }
                        // Modifiers must match exactly. On a mismatch the code falls through and
                        // the key passes on to other programs.
                        if (CurrentMods() == wantMods)
                        {
                            keyHeld = true;
                            dispatcher.BeginInvoke(new Action(Raise));
                            return new IntPtr(1);
                        }
                    }
                    else if (up && keyHeld)
                    {
                        // Only a key-up whose key-down was swallowed is swallowed, so a
                        // passed-through key-down gets its key-up passed through too.
                        keyHeld = false;
                        return new IntPtr(1);
                    }
                }
            }
        }
        catch { }
        // Any exception above is caught, so the key is then forwarded instead of being lost.
        return CallNextHookEx(IntPtr.Zero, nCode, wParam, lParam);
    }

    private void Raise()
    {
        // Presses from the hook or WM_HOTKEY are dropped if they come within 250 ms of the last
        // raise.
        RaiseWithin(250);
    }

    private void RaiseEscape()
    {
        EventHandler handler = EscapePressed;
        if (handler != null)
        {
            handler(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Example: with Frequency 10,000,000 and ms 250 the limit is 2,500,000 ticks, so a call 0.1 s
    /// (1,000,000 ticks) after the last raise returns false. lastRaise is shared, so an external
    /// press also blocks a hotkey press within 250 ms, and the reverse holds within 700 ms.
    /// </summary>
    private bool RaiseWithin(int ms)
    {
        long now = Stopwatch.GetTimestamp();
        if (now - lastRaise < Stopwatch.Frequency * ms / 1000)
        {
            return false;
        }
        // The timestamp is set before the handler runs, so a handler that calls ExternalPress
        // itself is throttled.
        lastRaise = now;
        EventHandler handler = Pressed;
        if (handler != null)
        {
            handler(this, EventArgs.Empty);
        }
        return true;
    }

    /// <summary>
    /// Returns whether Pressed was raised.
    /// </summary>
    public bool ExternalPress()
    {
        return RaiseWithin(700);
    }

    // 1 = elevated, 0 = not elevated, -1 = unknown.
    public static int IsProcessElevated(int pid)
    {
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        const uint TOKEN_QUERY = 0x0008;
        // This information class yields a single 4-byte value, which is why GetTokenInformation's
        // output is an int with length 4.
        const int TokenElevation = 20;
        const int ERROR_ACCESS_DENIED = 5;

        // Access denied, on the process or on its token, counts as elevated (1). Any other failure
        // is -1. Example: the open fails with error 5, so the result is 1.
        IntPtr process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == IntPtr.Zero)
        {
            return Marshal.GetLastWin32Error() == ERROR_ACCESS_DENIED ? 1 : -1;
        }
        try
        {
            IntPtr token;
            if (!OpenProcessToken(process, TOKEN_QUERY, out token))
            {
                return Marshal.GetLastWin32Error() == ERROR_ACCESS_DENIED ? 1 : -1;
            }
            try
            {
                int elevated, returned;
                if (!GetTokenInformation(token, TokenElevation, out elevated, 4, out returned))
                {
                    return -1;
                }
                return elevated != 0 ? 1 : 0;
            }
            finally
            {
                // The token closes before the process handle because the finally blocks nest in
                // that order.
                CloseHandle(token);
            }
        }
        finally
        {
            CloseHandle(process);
        }
    }

    public static bool IsSelfElevated()
    {
        // Unknown (-1) counts as not elevated.
        return IsProcessElevated(Process.GetCurrentProcess().Id) == 1;
    }

    private IntPtr WndProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Reached only on the RegisterHotKey fallback; handled stops other hooks from processing
        // the message. Raise is called directly because this already runs on the UI thread.
        if (msg == WM_HOTKEY && wParam.ToInt32() == HOTKEY_ID)
        {
            handled = true;
            Raise();
        }
        return IntPtr.Zero;
    }

    public static void StartResize(IntPtr hWnd, int direction)
    {
        const int WM_SYSCOMMAND = 0x0112;
        const int SC_SIZE = 0xF000;
        // Mouse capture is released first, for example capture taken by a mouse-down on a resize
        // grip, so the system sizing loop can track the mouse. direction is added to SC_SIZE to
        // pick the edge or corner.
        ReleaseCapture();
        SendMessage(hWnd, WM_SYSCOMMAND, new IntPtr(SC_SIZE + direction), IntPtr.Zero);
    }

    /// <summary>
    /// WS_EX_NOACTIVATE stops clicks from taking focus. WS_EX_APPWINDOW is added with it to keep a
    /// taskbar button. Turning it off clears only NOACTIVATE, so APPWINDOW stays set.
    /// </summary>
    public static void SetNoActivate(IntPtr hWnd, bool on)
    {
        const int GWL_EXSTYLE = -20;
        const int WS_EX_NOACTIVATE = 0x08000000;
        const int WS_EX_APPWINDOW = 0x00040000;
        int style = GetWindowLong32(hWnd, GWL_EXSTYLE);
        if (on)
        {
            style |= WS_EX_NOACTIVATE | WS_EX_APPWINDOW;
        }
        else
        {
            style &= ~WS_EX_NOACTIVATE;
        }
        SetWindowLong32(hWnd, GWL_EXSTYLE, style);
    }

    public static uint ProcessIdOf(IntPtr hWnd)
    {
        uint pid;
        GetWindowThreadProcessId(hWnd, out pid);
        return pid;
    }

    /// <summary>
    /// Signature of the low-level keyboard hook procedure that SetWindowsHookEx calls.
    /// </summary>
    private delegate IntPtr LowLevelProc(int nCode, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Layout of the native MSG that GetMessage fills; the loop never reads its contents.
    /// </summary>
    private struct MSG
    {
        public IntPtr hwnd;
        public uint message;
        public IntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public int x;
        public int y;
    }
}

// Frame times, read from PresentMon's output.
public class UETunerFrameStats
{
    /// <summary>
    /// The current session. Each reader thread compares its own Process with this to tell whether
    /// it has been replaced.
    /// </summary>
    private Process proc;
    private Thread reader;
    private volatile bool running;
    /// <summary>
    /// Stopwatch ticks of the newest frame, where 0 means none. Interlocked keeps the 64-bit value
    /// whole across threads.
    /// </summary>
    private long lastFrame;
    private readonly object gate = new object();
    /// <summary>
    /// Kept in arrival order and guarded by gate. ReadLoop trims it to the last 60 seconds.
    /// </summary>
    private readonly Queue<Frame> frames = new Queue<Frame>();
    /// <summary>
    /// Set only if the current process had exited when its reader ended.
    /// </summary>
    public int ExitCode;
    public string LastError = "";
    public string Column = "";

    public bool IsRunning
    {
        get { return running && proc != null && !proc.HasExited; }
    }

    public double SecondsSinceLastFrame
    {
        get
        {
            // Example: with Frequency 10,000,000 and the last frame 30,000,000 ticks ago, this
            // returns 3.0. With no frames it returns 9999.
            long last = Interlocked.Read(ref lastFrame);
            if (last == 0)
            {
                return 9999;
            }
            return (double)(Stopwatch.GetTimestamp() - last) / Stopwatch.Frequency;
        }
    }

    public bool Start(string exePath, string processName)
    {
        // Kills any previous session and empties the queue, so old frames never mix into the new
        // one.
        Stop();
        LastError = "";
        Column = "";
        try
        {
            // Quotes are removed so the name cannot close its quoted argument early.
            string name = (processName ?? "").Replace("\"", "");
            ProcessStartInfo info = new ProcessStartInfo(exePath, "--process_name \"" + name + "\" --output_stdout --no_console_stats --session_name UETunerFps --stop_existing_session --terminate_on_proc_exit");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.CreateNoWindow = true;
            proc = Process.Start(info);
            running = true;
            // Each thread is bound to this Process object, not to the field, so it can detect
            // replacement.
            Process p = proc;
            reader = new Thread(() => ReadLoop(p));
            reader.IsBackground = true;
            reader.Name = "UETuner frame stats";
            reader.Start();
            // stderr is drained on its own thread so the child cannot block on a full error pipe
            // while stdout is being read.
            Thread errorReader = new Thread(() =>
            {
                try
                {
                    string error = p.StandardError.ReadToEnd();
                    if (!string.IsNullOrEmpty(error) && p == proc)
                    {
                        LastError = error.Trim();
                    }
                }
                catch { }
            });
            errorReader.IsBackground = true;
            errorReader.Start();
            // True means only that the process launched; later failures show up through LastError
            // and IsRunning.
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            running = false;
            return false;
        }
    }

    public void Stop()
    {
        running = false;
        try
        {
            if (proc != null && !proc.HasExited)
            {
                proc.Kill();
            }
        }
        catch { }
        // Once proc is null, older readers see p != proc and exit without touching shared state.
        proc = null;
        lock (gate)
        {
            frames.Clear();
        }
        // Resetting to 0 makes SecondsSinceLastFrame report 9999 again.
        Interlocked.Exchange(ref lastFrame, 0);
    }

    private void ReadLoop(Process p)
    {
        try
        {
            StreamReader output = p.StandardOutput;
            // The first line is the CSV header; each line after it is one frame.
            string header = output.ReadLine();
            // A reader of a process that Stop or a later Start replaced leaves the shared state
            // to the current session.
            if (header == null)
            {
                if (p == proc) running = false;
                return;
            }
            int col = FindColumn(header);
            if (col < 0)
            {
                if (p != proc) return;
                LastError = "No frame-time column in PresentMon output: " + header;
                running = false;
                return;
            }
            string line;
            // running and proc are checked before each line, so Stop or a new Start ends this loop
            // at the next line.
            while (running && p == proc && (line = output.ReadLine()) != null)
            {
                double ms;
                // Lines that fail to parse, or give a frame time of 0 or less or above 5000 ms,
                // are ignored.
                if (!TryField(line, col, out ms) || ms <= 0 || ms > 5000)
                {
                    continue;
                }
                long now = Stopwatch.GetTimestamp();
                Interlocked.Exchange(ref lastFrame, now);
                lock (gate)
                {
                    frames.Enqueue(new Frame { T = now, Ms = ms });
                    // Example: with Frequency 10,000,000 the cutoff is 600,000,000 ticks before
                    // now. Frames come in time order, so old ones are removed from the front.
                    long cutoff = now - Stopwatch.Frequency * 60;
                    while (frames.Count > 0 && frames.Peek().T < cutoff)
                    {
                        frames.Dequeue();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            if (p == proc) LastError = ex.Message;
        }
        if (p != proc) return;
        try
        {
            // ExitCode throws while the process is still running, so it is read only after
            // HasExited.
            if (p.HasExited)
            {
                ExitCode = p.ExitCode;
            }
        }
        catch { }
        running = false;
    }

    /// <summary>
    /// Names are tried in preference order, not header order. Example: in the header
    /// "App,MsBetweenAppStart,MsBetweenPresents", index 2 wins over index 1. Names are compared
    /// after trimming and without regard to case.
    /// </summary>
    private int FindColumn(string header)
    {
        string[] columns = header.Split(',');
        foreach (string name in new string[] { "MsBetweenPresents", "MsBetweenAppStart", "MsBetweenDisplayChange" })
        {
            for (int i = 0; i < columns.Length; i++)
            {
                if (string.Equals(columns[i].Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    Column = name;
                    return i;
                }
            }
        }
        return -1;
    }

    /// <summary>
    /// Example: for "a,b,16.7,x" with col 2, the commas at 1 and 3 move start to 4, the next comma
    /// is at 8, and the field is "16.7". Returns false if the line has too few fields. The
    /// invariant culture parses "16.7" whatever the system locale.
    /// </summary>
    public static bool TryField(string line, int col, out double value)
    {
        value = 0;
        int start = 0;
        for (int i = 0; i < col; i++)
        {
            start = line.IndexOf(',', start);
            if (start < 0)
            {
                return false;
            }
            start++;
        }
        int end = line.IndexOf(',', start);
        string field = end < 0 ? line.Substring(start) : line.Substring(start, end - start);
        return double.TryParse(field, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Places a frame secondsAgo in the past. It is not trimmed here, and lastFrame is set to its
    /// time even when that is older than the newest frame.
    /// </summary>
    public void AddFrame(double secondsAgo, double ms)
    {
        long t = Stopwatch.GetTimestamp() - (long)(secondsAgo * Stopwatch.Frequency);
        lock (gate)
        {
            frames.Enqueue(new Frame { T = t, Ms = ms });
        }
        Interlocked.Exchange(ref lastFrame, t);
    }

    /// <summary>
    /// fromAgo is the older bound and toAgo the newer one, both inclusive. Example: Window(10, 5)
    /// holds frames received between 10 and 5 seconds ago. Values are copied under the lock so
    /// callers compute outside it.
    /// </summary>
    private List<double> Window(double fromAgo, double toAgo)
    {
        long now = Stopwatch.GetTimestamp();
        long from = now - (long)(fromAgo * Stopwatch.Frequency);
        long to = now - (long)(toAgo * Stopwatch.Frequency);
        List<double> list = new List<double>();
        lock (gate)
        {
            foreach (Frame frame in frames)
            {
                if (frame.T >= from && frame.T <= to)
                {
                    list.Add(frame.Ms);
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Divides the frame count by the total time instead of averaging per-frame FPS. Example: 10,
    /// 20 and 30 ms give 3000/60 = 50 fps, not the 61 that averaging 100, 50 and 33.3 would give.
    /// Fewer than 3 frames returns 0.
    /// </summary>
    public double AverageFps(double fromAgo, double toAgo)
    {
        List<double> list = Window(fromAgo, toAgo);
        if (list.Count < 3)
        {
            return 0;
        }
        double total = 0;
        foreach (double ms in list)
        {
            total += ms;
        }
        // The negated comparison also returns 0 when total is NaN.
        if (!(total > 0))
        {
            return 0;
        }
        return list.Count * 1000.0 / total;
    }

    public double AverageMs(double fromAgo, double toAgo)
    {
        List<double> list = Window(fromAgo, toAgo);
        if (list.Count < 3)
        {
            return 0;
        }
        double total = 0;
        foreach (double ms in list)
        {
            total += ms;
        }
        return total / list.Count;
    }

    /// <summary>
    /// Descending order puts the slowest frames first. The worst 1%, at least one frame, is turned
    /// into FPS. Example: 250 frames gives count 2, and worst frames of 40 and 30 ms give 2000/70 ≈
    /// 28.6 fps. Fewer than 20 frames returns 0.
    /// </summary>
    public double OnePercentLow(double seconds)
    {
        List<double> list = Window(seconds, 0);
        if (list.Count < 20)
        {
            return 0;
        }
        list.Sort();
        list.Reverse();
        int count = Math.Max(1, list.Count / 100);
        double total = 0;
        for (int i = 0; i < count; i++)
        {
            total += list[i];
        }
        if (!(total > 0))
        {
            return 0;
        }
        return count * 1000.0 / total;
    }

    /// <summary>
    /// Oldest bucket first. Example: 60 seconds in 30 buckets gives step 2, so bucket 0 covers 60
    /// to 58 s ago and bucket 29 covers 2 to 0 s ago. A bucket with fewer than 3 frames reads 0,
    /// and 0 buckets returns an empty array.
    /// </summary>
    public double[] Series(double seconds, int buckets)
    {
        double[] series = new double[buckets];
        double step = seconds / buckets;
        for (int i = 0; i < buckets; i++)
        {
            series[i] = AverageFps(seconds - i * step, seconds - (i + 1) * step);
        }
        return series;
    }

    private struct Frame
    {
        public long T;
        public double Ms;
    }
}

// Finds the engine version that follows the "+Release-" marker in a game binary, ASCII or UTF-16.
public class UETunerEngineScan
{
    /// <summary>
    /// Passed to SetThreadPriority to lower the thread's CPU and I/O priority.
    /// </summary>
    private const int THREAD_MODE_BACKGROUND_BEGIN = 0x00010000;
    private const int ChunkSize = 1024 * 1024;
    /// <summary>
    /// Bytes carried into the next chunk: more than the wide marker (18 bytes) plus 8 wide
    /// characters (16), so a match split across a chunk boundary is still found.
    /// </summary>
    private const int Overlap = 64;

    private static readonly byte[] Ascii = Encoding.ASCII.GetBytes("+Release-");
    private static readonly byte[] Wide = Encoding.Unicode.GetBytes("+Release-");

    private volatile bool cancel;
    private volatile bool done;
    private volatile string result;
    private Thread worker;

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentThread();
    [DllImport("kernel32.dll")]
    private static extern bool SetThreadPriority(IntPtr hThread, int nPriority);

    public bool Done
    {
        get { return done; }
    }

    public string Result
    {
        get { return result; }
    }

    public void Start(string path, long maxBytes, int maxMs)
    {
        // An earlier scan is cancelled and waited for, at most one chunk's read, so its thread
        // cannot write into this one; then this scan starts with clear flags.
        Cancel();
        if (worker != null)
        {
            worker.Join();
        }
        cancel = false;
        done = false;
        result = null;
        // result is written before done, and both are volatile, so a caller that sees Done as true
        // also sees that run's Result. null covers not found, cancelled, timed out and errors
        // alike.
        worker = new Thread(() =>
        {
            try
            {
                SetThreadPriority(GetCurrentThread(), THREAD_MODE_BACKGROUND_BEGIN);
            }
            catch { }
            try
            {
                result = Scan(path, maxBytes, maxMs, () => cancel);
            }
            catch
            {
                result = null;
            }
            done = true;
        });
        worker.IsBackground = true;
        worker.Priority = ThreadPriority.Lowest;
        worker.Start();
    }

    public void Cancel()
    {
        cancel = true;
    }

    /// <summary>
    /// Both limits are checked before each read, so up to one more chunk can be read past maxBytes.
    /// Example: with maxBytes of 3 MiB the loop stops after the third full chunk.
    /// </summary>
    public static string Scan(string path, long maxBytes, int maxMs, Func<bool> cancelled)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return null;
        }
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(maxMs);
        byte[] buffer = new byte[ChunkSize + Overlap];
        long total = 0;
        int carry = 0;
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, FileOptions.SequentialScan))
        {
            while (total < maxBytes)
            {
                if ((cancelled != null && cancelled()) || DateTime.UtcNow > deadline)
                {
                    return null;
                }
                // Reads after the carried bytes. The buffer is ChunkSize + Overlap and carry is
                // never more than Overlap, so the read always fits.
                int read = stream.Read(buffer, carry, ChunkSize);
                if (read <= 0)
                {
                    break;
                }
                total += read;
                int length = carry + read;
                // Within a chunk an ASCII match is preferred over a UTF-16 match.
                string found = Find(buffer, length, Ascii, 1);
                if (found == null)
                {
                    found = Find(buffer, length, Wide, 2);
                }
                if (found != null)
                {
                    return found;
                }
                // Find does not check the last marker-plus-8-characters of the buffer (for ASCII,
                // 17 bytes). Carrying 64 bytes forward lets such a match be checked with the next
                // chunk.
                carry = Math.Min(Overlap, length);
                Buffer.BlockCopy(buffer, length - carry, buffer, 0, carry);
            }
        }
        return null;
    }

    /// <summary>
    /// step 1 scans ASCII; step 2 scans UTF-16LE, where each character's high byte must be zero. Up
    /// to 8 digits and dots are collected. A match is kept only if a dot is neither first nor last
    /// and the first character is 4 or 5, and only major.minor is returned. Example:
    /// "+Release-5.3.2" gives "5.3". A match that fails these checks moves the search to the next
    /// one.
    /// </summary>
    private static string Find(byte[] buf, int len, byte[] marker, int step)
    {
        int last = len - marker.Length - 8 * step;
        for (int i = 0; i <= last; i++)
        {
            if (buf[i] != marker[0])
            {
                continue;
            }
            int matched = 1;
            while (matched < marker.Length && buf[i + matched] == marker[matched])
            {
                matched++;
            }
            if (matched < marker.Length)
            {
                continue;
            }
            StringBuilder digits = new StringBuilder();
            for (int pos = i + marker.Length; pos < len && digits.Length < 8; pos += step)
            {
                char c = (char)buf[pos];
                // In UTF-16 mode a nonzero high byte ends the text, as does any character that is
                // not a digit or a dot.
                if ((step == 2 && pos + 1 < len && buf[pos + 1] != 0) || (!char.IsDigit(c) && c != '.'))
                {
                    break;
                }
                digits.Append(c);
            }
            string text = digits.ToString();
            int dot = text.IndexOf('.');
            if (dot > 0 && dot < text.Length - 1 && (text[0] == '4' || text[0] == '5'))
            {
                int end = dot + 1;
                while (end < text.Length && char.IsDigit(text[end]))
                {
                    end++;
                }
                return text.Substring(0, end);
            }
        }
        return null;
    }
}
