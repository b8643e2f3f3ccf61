@echo off
rem The fallback start: Windows PowerShell runs the script directly, without RealOverride.exe.
powershell.exe -NoProfile -ExecutionPolicy Bypass -STA -File "%~dp0app\RealOverride.ps1" %*
