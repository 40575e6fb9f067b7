using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace PelmeVia.Tools
{
internal sealed class InputBlockWatchdog:IDisposable
{
private readonly Timer timer;
private bool blocked;
private DateTime keepAliveUtc;
public InputBlockWatchdog(){timer=new Timer(Check,null,2000,2000);}
[DllImport("user32.dll",SetLastError=true)] private static extern bool BlockInput(bool block);
public void Set(bool value)
{
// State and timestamp change only on success, so a failed unblock leaves blocked set and the timer
// retries.
if(BlockInput(value)){blocked=value;keepAliveUtc=DateTime.UtcNow;return;}
if(value)throw new InvalidOperationException("Windows rejected local input blocking.");
}
public void KeepAlive(){if(blocked)keepAliveUtc=DateTime.UtcNow;}
private void Check(object state)
{
// Runs every 2 seconds, so input is released 15 to 17 seconds after the last keep-alive.
if(blocked && DateTime.UtcNow-keepAliveUtc>TimeSpan.FromSeconds(15)){BlockInput(false);blocked=false;}
}
public void Dispose()
{
timer.Dispose();
if(blocked)BlockInput(false);
blocked=false;
}
}
}
