using System;
using System.Drawing;
using System.Windows.Forms;
namespace PelmeVia.Tools
{
/// <summary>
/// Implements IDisposable so it can be released together with the session it announces.
/// </summary>
internal sealed class RemoteSessionIndicator:IDisposable
{
private Form window;
/// <summary>
/// A small topmost window in the bottom-right corner naming who is connected and what the session may do. A second call replaces the first window.
/// </summary>
public void Show(string actor,string capabilities,bool unattended)
{
Dispose();
string mode=(capabilities??"").IndexOf("control",StringComparison.OrdinalIgnoreCase)>=0?"просмотр и управление":"только просмотр";
window=new Form{FormBorderStyle=FormBorderStyle.FixedToolWindow,StartPosition=FormStartPosition.Manual,TopMost=true,ShowInTaskbar=false,ControlBox=false,
Text="Удалённый сеанс PelmeVia",ClientSize=new Size(300,70)};
window.Controls.Add(new Label{Dock=DockStyle.Fill,Padding=new Padding(8),Font=new Font("Segoe UI",9F),
Text="Подключён: "+(string.IsNullOrWhiteSpace(actor)?"администратор":actor)+"\r\nРежим: "+mode+"\r\n"+(unattended?"Без подтверждения пользователя":"С подтверждением пользователя")});
Rectangle area=Screen.PrimaryScreen.WorkingArea;
window.Location=new Point(area.Right-window.Width-12,area.Bottom-window.Height-12);
window.Show();
}
public void Dispose()
{
if(window==null)return;
try{window.Close();window.Dispose();}
catch{}
window=null;
}
}
}
