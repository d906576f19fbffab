# ETS2-Box agent: relays the game's telemetry and the foreground window to the website, and presses
# the window keys for the commands that the website's cab sends. The desktop window extracts it into
# the data folder and starts it there (SYC_GUI=1, SYC_GUI_PID = the window's process id).
# It stops when stop.flag appears beside it or when the window's process is gone.
# Saved as UTF-8 with a BOM, so that Windows PowerShell 5.1 reads its Chinese text correctly.
$ErrorActionPreference = 'Stop'
$Version = '1.2.0'
$here = Split-Path -Parent $MyInvocation.MyCommand.Path
$statusPath = Join-Path $here 'status.json'
$stopFlag = Join-Path $here 'stop.flag'
$utf8 = New-Object System.Text.UTF8Encoding $false
try { [Console]::OutputEncoding = $utf8 } catch { }
try { [Net.ServicePointManager]::SecurityProtocol = [Net.SecurityProtocolType]::Tls12 } catch { }

function Log([string]$text) { [Console]::Out.WriteLine('[代理] ' + $text) }

function Get-Reason($err) {
    $e = $err.Exception
    if ($e.InnerException) { $e = $e.InnerException }
    return $e.Message
}

$config = Get-Content -Raw -Encoding UTF8 -Path (Join-Path $here 'config.json') | ConvertFrom-Json
$server = ([string]$config.server).TrimEnd('/')
$token = [string]$config.token
$guiPid = 0
[void][int]::TryParse([string]$env:SYC_GUI_PID, [ref]$guiPid)

Add-Type -AssemblyName System.Core
try {
    Add-Type -Name User32 -Namespace SycAgent -MemberDefinition @'
[DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
[DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder text, int count);
[DllImport("user32.dll")] public static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);
'@
} catch { Log ('无法加载 user32：' + (Get-Reason $_)) }

# The chords that BindWindowsJson binds in the game's controls.sii: virtual key, scan code, Ctrl held.
$chords = @{
    lwinopen  = @(0x77, 0x42, $false)
    lwinclose = @(0x77, 0x42, $true)
    rwinopen  = @(0x79, 0x44, $false)
    rwinclose = @(0x79, 0x44, $true)
}
$KEYUP = 2

function Read-Telemetry {
    # The telemetry plugin's shared memory; offsets follow the plugin's published layout.
    $map = [System.IO.MemoryMappedFiles.MemoryMappedFile]::OpenExisting('Local\Ets2TelemetryServer')
    try {
        $view = $map.CreateViewAccessor(0, 96, [System.IO.MemoryMappedFiles.MemoryMappedFileAccess]::Read)
        try {
            return [ordered]@{
                paused       = $view.ReadUInt32(4) -ne 0
                speed        = [Math]::Round($view.ReadSingle(24) * 3.6, 1)
                gear         = $view.ReadInt32(64)
                rpm          = [Math]::Round($view.ReadSingle(80))
                fuel         = [Math]::Round($view.ReadSingle(88), 1)
                fuelCapacity = [Math]::Round($view.ReadSingle(92), 1)
            }
        } finally { $view.Dispose() }
    } finally { $map.Dispose() }
}

function Get-ForegroundTitle {
    try {
        $sb = New-Object System.Text.StringBuilder 512
        [void][SycAgent.User32]::GetWindowText([SycAgent.User32]::GetForegroundWindow(), $sb, $sb.Capacity)
        return $sb.ToString()
    } catch { return '' }
}

function Send-Chord($chord) {
    $vk = [byte]$chord[0]; $scan = [byte]$chord[1]; $ctrl = $chord[2]
    if ($ctrl) { [SycAgent.User32]::keybd_event(0x11, 0x1D, 0, [UIntPtr]::Zero) }
    try {
        [SycAgent.User32]::keybd_event($vk, $scan, 0, [UIntPtr]::Zero)
        Start-Sleep -Milliseconds 60
        [SycAgent.User32]::keybd_event($vk, $scan, $KEYUP, [UIntPtr]::Zero)
    } finally {
        if ($ctrl) { [SycAgent.User32]::keybd_event(0x11, 0x1D, $KEYUP, [UIntPtr]::Zero) }
    }
}

function Write-Status([bool]$isConnected) {
    $status = [ordered]@{
        at             = [DateTime]::UtcNow.ToString('o')
        connected      = $isConnected
        telemetry      = $telemetry
        foreground     = $foreground
        version        = $Version
        telemetryError = $telemetryError
    }
    # The window may be reading the file at this moment; the next round writes it again.
    try { [System.IO.File]::WriteAllText($statusPath, ($status | ConvertTo-Json -Depth 4), $utf8) } catch { }
}

Log "已启动 v$Version，网站 $server"
$telemetry = $null; $telemetryError = ''; $foreground = ''
$connected = $false; $lastConnected = $null
while (-not (Test-Path $stopFlag)) {
    if ($guiPid -gt 0 -and -not (Get-Process -Id $guiPid -ErrorAction SilentlyContinue)) { Log '电脑端窗口已关闭'; break }
    $roundStart = Get-Date

    try { $telemetry = Read-Telemetry; $telemetryError = '' }
    catch { $telemetry = $null; $telemetryError = '未检测到遥测数据（游戏未运行或遥测插件未安装）：' + (Get-Reason $_) }

    $foreground = Get-ForegroundTitle

    $commands = @()
    try {
        $body = [ordered]@{ version = $Version; foreground = $foreground; telemetry = $telemetry; telemetryError = $telemetryError } | ConvertTo-Json -Depth 4 -Compress
        $reply = Invoke-RestMethod -Uri ($server + '/api/cab/device/sync') -Method Post -UseBasicParsing -TimeoutSec 5 `
            -Headers @{ Authorization = 'Bearer ' + $token } -ContentType 'application/json; charset=utf-8' -Body $utf8.GetBytes($body)
        $connected = $true; $reason = '已连接网站'
        if ($reply.commands) { $commands = @($reply.commands) }
    } catch {
        $connected = $false
        $code = 0
        try { $code = [int]$_.Exception.Response.StatusCode } catch { }
        if ($code -eq 401) { $reason = '设备令牌无效，请在电脑端重新登录' }
        elseif ($code -gt 0) { $reason = "网站返回 HTTP $code" }
        else { $reason = '无法连接网站：' + (Get-Reason $_) }
    }
    if ($connected -ne $lastConnected) { Log $reason; $lastConnected = $connected }

    foreach ($name in $commands) {
        Log "[指令] $name"
        $chord = $chords[[string]$name]
        if (-not $chord) { Log "未知指令，已跳过：$name"; continue }
        try { Send-Chord $chord } catch { Log ('按键失败：' + (Get-Reason $_)) }
    }

    Write-Status $connected
    $left = 1000 - [int]((Get-Date) - $roundStart).TotalMilliseconds
    if ($left -gt 0) { Start-Sleep -Milliseconds $left }
}
Write-Status $false
Log '已停止'
exit 0
