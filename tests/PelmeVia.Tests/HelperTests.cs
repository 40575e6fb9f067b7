using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using PelmeVia.Remote.Protocol;
using PelmeVia.Tools;
using Xunit;

namespace PelmeVia.Tests
{
    /// <summary>
    /// Needs a display: the README's test command runs under Xvfb.
    /// </summary>
    public class HelperTests
    {
        [Fact]
        public void HelperAnswersRequestsUntilClosed()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var agent = new TcpClient())
            {
                agent.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                using (TcpClient helperSide = listener.AcceptTcpClient())
                {
                    var helper = new Thread(() => RemoteInteractiveHost.Serve(helperSide.GetStream(), "session-1"));
                    helper.Start();
                    Stream pipe = agent.GetStream();

                    RemoteMessage hello = LocalWire.Read(pipe);
                    Assert.Equal("hello", hello.Type);
                    Assert.Equal("session-1", hello.Values["session"]);

                    var frame = RemoteMessage.Request("frame");
                    frame.Values["quality"] = "50";
                    LocalWire.Write(pipe, frame);
                    RemoteMessage packet = LocalWire.Read(pipe);
                    Assert.Null(packet.Error);
                    Assert.Equal(frame.RequestId, packet.RequestId);
                    Assert.Equal("full", packet.Values["kind"]);
                    using (var image = Image.FromStream(new MemoryStream(packet.Data)))
                        Assert.Equal(Screen.AllScreens[0].Bounds.Size, image.Size);

                    LocalWire.Write(pipe, RemoteMessage.Request("reboot"));
                    Assert.Contains("reboot", LocalWire.Read(pipe).Error);

                    LocalWire.Write(pipe, RemoteMessage.Request("close"));
                    Assert.Equal("close", LocalWire.Read(pipe).Type);
                    Assert.True(helper.Join(10000));
                }
            }
            listener.Stop();
        }
    }
}
