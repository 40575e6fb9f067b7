/*
 * Covers each screen with a borderless topmost black form carrying a notice, tracking the forms so
 * Dispose can close them. Show returns early while any form is tracked, so repeat calls add
 * nothing until Dispose empties the list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelmeVia.Tools
{
internal sealed class PrivacyCurtain:IDisposable
{
private readonly List<Form> forms=new List<Form>();
[DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(IntPtr window,uint affinity);

public void Show()
{
if(forms.Count>0)return;
foreach(Screen screen in Screen.AllScreens)
{
Form form=new Form{FormBorderStyle=FormBorderStyle.None,StartPosition=FormStartPosition.Manual,
Bounds=screen.Bounds,TopMost=true,ShowInTaskbar=false,BackColor=Color.Black};
form.Controls.Add(new Label
{
Dock=DockStyle.Fill,ForeColor=Color.White,BackColor=Color.Black,
TextAlign=ContentAlignment.MiddleCenter,Font=new Font("Segoe UI",20F),
Text="Удалённое обслуживание PelmeVia\r\nЭкран временно скрыт администратором"
});
form.Show();
SetWindowDisplayAffinity(form.Handle,0x00000011);
forms.Add(form);
}
}

public void Dispose()
{
foreach(Form form in forms)
{
// Each form is closed separately so one failure doesn't stop the rest.
try{form.Close();form.Dispose();}
catch{}
}
forms.Clear();
}
}
}
