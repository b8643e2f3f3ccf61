# RealOverride: the overlay window, in Windows PowerShell 5.1 and WPF. RealOverride.exe runs this
# script with its own types loaded; Start RealOverride.bat runs it directly.
param([switch]$TakeOver)

# Ctrl (2) + Shift (4), in the modifier bits UETunerHotkey shares with RegisterHotKey, and the O key.
$HotkeyModifiers = 6
$HotkeyKey = 0x4F
$HotkeyName = 'Ctrl+Shift+O'

Add-Type -AssemblyName PresentationFramework, PresentationCore, WindowsBase

$root = Split-Path -Parent $PSScriptRoot
# Started from the .bat, nothing has loaded the helper types; they live in the exe beside the app
# folder, which is also what a restart as administrator starts.
if (-not ('UETunerHotkey' -as [type])) {
    $RealOverrideExe = Join-Path $root 'RealOverride.exe'
    [void][Reflection.Assembly]::LoadFrom($RealOverrideExe)
}

# One instance: a second start is a press for the running one, or with -TakeOver replaces it.
$mutex = New-Object System.Threading.Mutex($false, 'Local\RealOverride')
$pressEvent = New-Object System.Threading.EventWaitHandle($false, [System.Threading.EventResetMode]::AutoReset, 'Local\RealOverride.Press')
$quitEvent = New-Object System.Threading.EventWaitHandle($false, [System.Threading.EventResetMode]::AutoReset, 'Local\RealOverride.Quit')

function Wait-Mutex([int]$milliseconds) {
    # An instance that ended without releasing the mutex leaves it abandoned, and then it is ours.
    try { return $mutex.WaitOne($milliseconds) } catch [System.Threading.AbandonedMutexException] { return $true }
}

$owned = Wait-Mutex 0
if (-not $owned) {
    if (-not $TakeOver) {
        [void]$pressEvent.Set()
        return
    }
    [void]$quitEvent.Set()
    $owned = Wait-Mutex 10000
}

$window = [Windows.Markup.XamlReader]::Parse(@'
<Window xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
        xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
        Title="RealOverride" Width="320" Height="200" MinWidth="200" MinHeight="120"
        WindowStyle="None" ResizeMode="CanResize" Topmost="True" ShowActivated="False"
        Background="#FF15191E" Foreground="#FFE8E8E8" FontFamily="Segoe UI" FontSize="12">
  <Grid Margin="8">
    <Grid.RowDefinitions>
      <RowDefinition Height="Auto"/>
      <RowDefinition Height="Auto"/>
      <RowDefinition Height="*"/>
      <RowDefinition Height="Auto"/>
      <RowDefinition Height="Auto"/>
    </Grid.RowDefinitions>
    <TextBlock x:Name="GameText" Grid.Row="0" FontWeight="Bold" TextTrimming="CharacterEllipsis"/>
    <TextBlock x:Name="NumbersText" Grid.Row="1" FontSize="16" TextTrimming="CharacterEllipsis"/>
    <Border Grid.Row="2" Margin="0,4" BorderBrush="#40FFFFFF" BorderThickness="1">
      <Canvas x:Name="GraphArea" ClipToBounds="True">
        <Polyline x:Name="Graph" Stroke="#FF6CD46C" StrokeThickness="1.5"/>
      </Canvas>
    </Border>
    <TextBlock x:Name="StatusText" Grid.Row="3" TextWrapping="Wrap" Foreground="#FFB0B0B0"/>
    <Button x:Name="RestartButton" Grid.Row="4" Margin="0,4,0,0" Padding="6,1" HorizontalAlignment="Left"
            Content="Restart as administrator" Visibility="Collapsed"/>
    <Rectangle x:Name="Grip" Grid.Row="0" Grid.RowSpan="5" Width="10" Height="10" Margin="0,0,-6,-6"
               HorizontalAlignment="Right" VerticalAlignment="Bottom" Fill="#60FFFFFF" Cursor="SizeNWSE"/>
  </Grid>
</Window>
'@)
$gameText = $window.FindName('GameText')
$numbersText = $window.FindName('NumbersText')
$graphArea = $window.FindName('GraphArea')
$graph = $window.FindName('Graph')
$statusText = $window.FindName('StatusText')
$restartButton = $window.FindName('RestartButton')
$grip = $window.FindName('Grip')

# The handle exists before the first Show, so the window is never activated even once, and the
# hotkey's RegisterHotKey fallback has a window to receive WM_HOTKEY.
$hwnd = (New-Object System.Windows.Interop.WindowInteropHelper $window).EnsureHandle()
[UETunerHotkey]::SetNoActivate($hwnd, $true)
$hotkey = New-Object UETunerHotkey $hwnd
if ($hotkey.Register($HotkeyModifiers, $HotkeyKey)) {
    $hotkeyStatus = "$HotkeyName shows or hides the overlay ($($hotkey.Mode))"
} else {
    $hotkeyStatus = "$HotkeyName could not be set up: $($hotkey.LastError)"
}
$statusText.Text = $hotkeyStatus
$gameText.Text = "Press $HotkeyName over a game to watch it"

$stats = New-Object UETunerFrameStats
$scan = $null
$watched = [IntPtr]::Zero
$gameName = ''

function Show-Overlay {
    $window.Show()
    $hotkey.CatchEscape = $true
}

function Hide-Overlay {
    $hotkey.CatchEscape = $false
    $window.Hide()
    # A press from a second start may have moved the focus off the game; hiding hands it back.
    if ([UETunerHotkey]::IsWindow($script:watched)) {
        [void][UETunerHotkey]::SetForegroundWindow($script:watched)
    }
}

function Watch-Window([IntPtr]$handle) {
    $script:watched = $handle
    $processId = [int][UETunerHotkey]::ProcessIdOf($handle)
    $process = Get-Process -Id $processId -ErrorAction SilentlyContinue
    if ($null -eq $process) {
        $gameText.Text = "The process of that window ($processId) has ended"
        return
    }
    # A game elevated above this process keeps its binary and its frames from it.
    if (([UETunerHotkey]::IsProcessElevated($processId) -eq 1) -and -not [UETunerHotkey]::IsSelfElevated()) {
        $statusText.Text = "$($process.ProcessName) runs as administrator; RealOverride must too, to read it."
        $restartButton.Visibility = 'Visible'
    } else {
        $statusText.Text = $hotkeyStatus
        $restartButton.Visibility = 'Collapsed'
    }
    if ($null -ne $script:scan) {
        $script:scan.Cancel()
    }
    # Path is empty when the process cannot be opened; the scan then reports nothing found.
    $script:scan = New-Object UETunerEngineScan
    $script:scan.Start($process.Path, 512MB, 30000)
    $script:gameName = $process.ProcessName
    [void]$stats.Start((Join-Path $root 'data\PresentMon.exe'), $process.ProcessName + '.exe')
}

function Show-Graph([double[]]$series) {
    # Scaled to the highest bucket, so the graph uses its height at any frame rate.
    $top = [Math]::Max(1, ($series | Measure-Object -Maximum).Maximum)
    $points = New-Object System.Windows.Media.PointCollection
    for ($i = 0; $i -lt $series.Length; $i++) {
        $x = $graphArea.ActualWidth * $i / ($series.Length - 1)
        $y = $graphArea.ActualHeight * (1 - $series[$i] / $top)
        $points.Add((New-Object System.Windows.Point($x, $y)))
    }
    $graph.Points = $points
}

function Update-Overlay {
    if ($gameName -eq '') {
        return
    }
    if (-not $scan.Done) {
        $engine = 'looking for the engine version'
    } elseif ($null -ne $scan.Result) {
        $engine = 'Unreal Engine ' + $scan.Result
    } else {
        $engine = 'engine version not found'
    }
    $gameText.Text = "$gameName - $engine"
    if ($stats.SecondsSinceLastFrame -lt 2) {
        $numbersText.Text = '{0:0} fps   {1:0.0} ms   1% low {2:0} fps' -f $stats.AverageFps(2, 0), $stats.AverageMs(2, 0), $stats.OnePercentLow(60)
    } elseif ($stats.IsRunning) {
        $numbersText.Text = 'waiting for frames'
    } else {
        $numbersText.Text = "PresentMon stopped (exit code $($stats.ExitCode)) $($stats.LastError)"
    }
    Show-Graph $stats.Series(60, 30)
}

# Hook presses arrive through the dispatcher, so these handlers run on this UI thread.
$hotkey.add_Pressed({
    $foreground = [UETunerHotkey]::GetForegroundWindow()
    if ($foreground -ne $hwnd -and $foreground -ne $script:watched) {
        Watch-Window $foreground
        Show-Overlay
    } elseif ($window.IsVisible) {
        Hide-Overlay
    } else {
        Show-Overlay
    }
})
$hotkey.add_EscapePressed({ Hide-Overlay })

$timer = New-Object System.Windows.Threading.DispatcherTimer
$timer.Interval = [TimeSpan]::FromMilliseconds(500)
$timer.add_Tick({
    # A second start signals through the named events, so they are polled here.
    if ($pressEvent.WaitOne(0)) {
        [void]$hotkey.ExternalPress()
    }
    if ($quitEvent.WaitOne(0)) {
        $window.Close()
        return
    }
    Update-Overlay
})

$restartButton.add_Click({
    # The elevated instance's -TakeOver closes this one once the prompt is accepted.
    try {
        Start-Process -FilePath $RealOverrideExe -ArgumentList '-TakeOver' -Verb RunAs -ErrorAction Stop
    } catch {
        $statusText.Text = "Not restarted as administrator: $($_.Exception.Message)"
    }
})

$window.add_MouseLeftButtonDown({ $window.DragMove() })
$grip.add_MouseLeftButtonDown({
    param($sender, $e)
    # Handled first, so the window underneath does not start a move as well; 8 is bottom right.
    $e.Handled = $true
    [UETunerHotkey]::StartResize($hwnd, 8)
})

$window.add_Closed({
    $timer.Stop()
    $hotkey.Stop()
    $stats.Stop()
    if ($null -ne $script:scan) {
        $script:scan.Cancel()
    }
    if ($owned) {
        $mutex.ReleaseMutex()
    }
    [System.Windows.Threading.Dispatcher]::ExitAllFrames()
})

$timer.Start()
Show-Overlay
# Show and Dispatcher.Run rather than ShowDialog: a dialog ends when it is hidden, and the overlay
# hides on every other press.
[System.Windows.Threading.Dispatcher]::Run()
