using System;
using System.Runtime.InteropServices;

namespace PelmeVia.Tools
{
// Only the thread that blocked input can release it, so Set, the check and Dispose all run on the
// thread that creates the watchdog, whose message loop drives the timer.
internal sealed class InputBlockWatchdog:IDisposable
{
private readonly System.Windows.Forms.Timer timer;
private bool blocked;
private DateTime keepAliveUtc;
public InputBlockWatchdog(){timer=new System.Windows.Forms.Timer{Interval=2000};timer.Tick+=(sender,e)=>Check(null);timer.Start();}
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
if(blocked && DateTime.UtcNow-keepAliveUtc>TimeSpan.FromSeconds(15) && BlockInput(false))blocked=false;
}
public void Dispose()
{
timer.Dispose();
if(blocked)BlockInput(false);
blocked=false;
}
}
}
