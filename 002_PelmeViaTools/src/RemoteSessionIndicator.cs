using System;
using System.Windows.Forms;
namespace PelmeVia.Tools
{
/// <summary>
/// Implements IDisposable so it can be released together with the session it announces.
/// </summary>
internal sealed class RemoteSessionIndicator:IDisposable
{
public void Show(string actor,string capabilities,bool unattended){}
public void Dispose(){}
}
}
