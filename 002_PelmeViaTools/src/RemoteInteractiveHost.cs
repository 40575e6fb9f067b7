using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using PelmeVia.Remote.Protocol;

namespace PelmeVia.Tools
{
    /// <summary>
    /// Helper mode (LSTools.exe --remote-helper pipe session). The endpoint agent starts it in the
    /// user's desktop session and drives it over the named pipe with LocalWire messages. The helper
    /// greets with "hello" (values: session), then answers each request with a message of the same
    /// type and request id; a failure goes back in Error and the helper carries on:
    ///   frame      monitor, quality, delta, tiles, key: RemoteFrameDelta packet; values kind, x, y,
    ///              width, height, frameWidth, frameHeight, sequence, segments
    ///              ("x,y,width,height,offset,length;…"), JPEG bytes in Data
    ///   curtain    on = true|false
    ///   input      block = true|false
    ///   keepalive  keeps a local input block from releasing itself
    ///   indicator  actor, capabilities, unattended = true|false
    ///   close      ends the session; so does the pipe closing
    /// </summary>
    internal static class RemoteInteractiveHost
    {
        private const uint GenericAll = 0x10000000;

        [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
        [DllImport("user32.dll", SetLastError = true)] private static extern bool SetThreadDesktop(IntPtr desktop);
        [DllImport("user32.dll", SetLastError = true)] private static extern bool CloseDesktop(IntPtr desktop);

        /// <summary>
        /// Moves this thread to the desktop that receives input, so captures show what the user
        /// sees. It must run before the thread owns any window. The handle stays open while the
        /// thread uses the desktop. Where this fails the helper stays on its own desktop.
        /// </summary>
        public static void AttachToInputDesktop()
        {
            try
            {
                IntPtr desktop = OpenInputDesktop(0, false, GenericAll);
                if (desktop != IntPtr.Zero && !SetThreadDesktop(desktop)) CloseDesktop(desktop);
            }
            catch (Exception) { }
        }

        public static void Run(string pipeName, string sessionId)
        {
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            {
                pipe.Connect(30000);
                Serve(pipe, sessionId);
            }
        }

        /// <summary>
        /// Requests are read on a background thread; the curtain and the indicator are windows, and
        /// only the thread that blocked input can release it, so they are shown, blocked and closed
        /// on this thread, which runs the message loop until the session ends.
        /// </summary>
        private static void Serve(Stream stream, string sessionId)
        {
            using (Control ui = new Control())
            using (ApplicationContext context = new ApplicationContext())
            {
                IntPtr handle = ui.Handle;
                RemoteFrameDelta frames = new RemoteFrameDelta();
                PrivacyCurtain curtain = new PrivacyCurtain();
                RemoteSessionIndicator indicator = new RemoteSessionIndicator();
                InputBlockWatchdog watchdog = null;
                Thread reader = new Thread(delegate()
                {
                    try
                    {
                        RemoteMessage hello = RemoteMessage.Request("hello");
                        hello.Values["session"] = sessionId;
                        LocalWire.Write(stream, hello);
                        while (true)
                        {
                            RemoteMessage request = LocalWire.Read(stream);
                            RemoteMessage reply = new RemoteMessage { Type = request.Type, RequestId = request.RequestId, Values = new Dictionary<string, string>() };
                            try
                            {
                                switch (request.Type)
                                {
                                    case "frame": Capture(frames, request, reply); break;
                                    case "curtain": ui.Invoke((MethodInvoker)delegate { if (Flag(request, "on")) curtain.Show(); else curtain.Dispose(); }); break;
                                    case "input":
                                        ui.Invoke((MethodInvoker)delegate
                                        {
                                            if (watchdog == null) watchdog = new InputBlockWatchdog();
                                            watchdog.Set(Flag(request, "block"));
                                        });
                                        break;
                                    case "keepalive": if (watchdog != null) watchdog.KeepAlive(); break;
                                    case "indicator": ui.Invoke((MethodInvoker)delegate { indicator.Show(Value(request, "actor"), Value(request, "capabilities"), Flag(request, "unattended")); }); break;
                                    case "close": break;
                                    default: throw new NotSupportedException("Unknown request: " + request.Type);
                                }
                            }
                            catch (Exception ex) { reply.Error = ex.GetBaseException().Message; }
                            LocalWire.Write(stream, reply);
                            if (request.Type == "close") break;
                        }
                    }
                    catch (Exception) { }
                    finally
                    {
                        frames.Dispose();
                        try { ui.BeginInvoke((MethodInvoker)delegate { if (watchdog != null) watchdog.Dispose(); curtain.Dispose(); indicator.Dispose(); context.ExitThread(); }); }
                        catch (InvalidOperationException) { }
                    }
                });
                reader.IsBackground = true;
                reader.Start();
                Application.Run(context);
            }
        }

        private static void Capture(RemoteFrameDelta frames, RemoteMessage request, RemoteMessage reply)
        {
            int monitor = Number(request, "monitor", 0);
            Screen[] screens = Screen.AllScreens;
            if (monitor < 0 || monitor >= screens.Length) throw new ArgumentOutOfRangeException("monitor", "No monitor " + monitor + ".");
            Rectangle bounds = screens[monitor].Bounds;
            using (Bitmap bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format24bppRgb))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap)) graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                RemoteFramePacket packet = frames.Encode(bitmap, monitor, Number(request, "quality", 60),
                    !request.Values.ContainsKey("delta") || Flag(request, "delta"), Flag(request, "key"), Flag(request, "tiles"));
                reply.Values["kind"] = packet.Kind;
                reply.Values["x"] = packet.Region.X.ToString();
                reply.Values["y"] = packet.Region.Y.ToString();
                reply.Values["width"] = packet.Region.Width.ToString();
                reply.Values["height"] = packet.Region.Height.ToString();
                reply.Values["frameWidth"] = packet.FrameSize.Width.ToString();
                reply.Values["frameHeight"] = packet.FrameSize.Height.ToString();
                reply.Values["sequence"] = packet.Sequence.ToString();
                reply.Values["segments"] = string.Join(";", packet.Segments.Select(s =>
                    s.Region.X + "," + s.Region.Y + "," + s.Region.Width + "," + s.Region.Height + "," + s.Offset + "," + s.Length).ToArray());
                reply.Data = packet.Data;
            }
        }

        private static string Value(RemoteMessage request, string name)
        {
            string value;
            return request.Values != null && request.Values.TryGetValue(name, out value) ? value : null;
        }

        private static bool Flag(RemoteMessage request, string name)
        {
            return string.Equals(Value(request, name), "true", StringComparison.OrdinalIgnoreCase);
        }

        private static int Number(RemoteMessage request, string name, int fallback)
        {
            int value;
            return int.TryParse(Value(request, name), out value) ? value : fallback;
        }
    }
}
