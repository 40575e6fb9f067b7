/*
 * Drives the remote helper over a named pipe. The test owns the pipe server, launches the helper
 * with the pipe name and a session id, then expects a hello, a frame reply, an error reply to an
 * unknown request, and an orderly close followed by exit code 0. Both sides speak LocalWire, so
 * request ids and values come back unchanged.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Windows.Forms;
using PelmeVia.Remote.Protocol;
using PelmeVia.Tools;
using Xunit;

namespace PelmeVia.Tests
{
    /// <summary>
    /// Starts LSTools.exe --remote-helper as the agent does, in its own process: the helper runs its
    /// own message loop, which Mono does not allow beside the windows other tests create. Needs a
    /// display: the README's test command runs under Xvfb.
    /// </summary>
    public class HelperTests
    {
        [Fact]
        public void HelperAnswersRequestsUntilClosed()
        {
            // A random pipe name keeps this run from colliding with any other pipe of the same
            // name.
            string pipeName = "pelmevia-test-" + Guid.NewGuid().ToString("N");
            // The helper is the executable that contains RemoteInteractiveHost. Under Mono it is
            // started through the mono command, with the quoted path as its first argument.
            string program = new Uri(typeof(RemoteInteractiveHost).Assembly.CodeBase).LocalPath;
            bool mono = Type.GetType("Mono.Runtime") != null;
            string arguments = "--remote-helper " + pipeName + " session-1";
            using (var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1))
            using (Process helper = Process.Start(new ProcessStartInfo(mono ? "mono" : program, mono ? "\"" + program + "\" " + arguments : arguments) { UseShellExecute = false }))
            {
                // The helper gets up to 30 seconds to connect, because starting a process and its
                // runtime can be slow.
                IAsyncResult waiting = pipe.BeginWaitForConnection(null, null);
                Assert.True(waiting.AsyncWaitHandle.WaitOne(30000));
                pipe.EndWaitForConnection(waiting);

                RemoteMessage hello = LocalWire.Read(pipe);
                Assert.Equal("hello", hello.Type);
                Assert.Equal("session-1", hello.Values["session"]);

                // A frame request at quality 50 must come back without error, carry the request's
                // id, and hold a full image the size of the primary screen.
                var frame = RemoteMessage.Request("frame");
                frame.Values["quality"] = "50";
                LocalWire.Write(pipe, frame);
                RemoteMessage packet = LocalWire.Read(pipe);
                Assert.Null(packet.Error);
                Assert.Equal(frame.RequestId, packet.RequestId);
                Assert.Equal("full", packet.Values["kind"]);
                using (var image = Image.FromStream(new MemoryStream(packet.Data)))
                    Assert.Equal(Screen.AllScreens[0].Bounds.Size, image.Size);

                // An unknown request type gets a reply whose error names it, and the helper keeps
                // answering afterwards.
                LocalWire.Write(pipe, RemoteMessage.Request("reboot"));
                Assert.Contains("reboot", LocalWire.Read(pipe).Error);

                // close is acknowledged with a close message. The helper must then exit within 10
                // seconds with code 0.
                LocalWire.Write(pipe, RemoteMessage.Request("close"));
                Assert.Equal("close", LocalWire.Read(pipe).Type);
                Assert.True(helper.WaitForExit(10000));
                Assert.Equal(0, helper.ExitCode);
            }
        }
    }
}
