// Stand-in for the endpoint agent service, which is not part of this repository. The real agent
// starts "LSTools.exe --remote-helper <pipe> <session>" in the user's desktop session and drives it
// over a local named pipe; this one runs one short session and prints every reply.
// Usage: RemoteAgent <program> [arguments…]; the helper flag and the two values are appended, so
// under Mono: RemoteAgent.exe mono path/to/LSTools.exe
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using PelmeVia.Remote.Protocol;

namespace PelmeVia.Stubs
{
    internal static class RemoteAgent
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: RemoteAgent <program> [arguments…]");
                return 2;
            }
            string pipeName = "pelmevia-helper-" + Guid.NewGuid().ToString("N");
            string sessionId = Guid.NewGuid().ToString("D");
            using (var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1))
            {
                string arguments = string.Join(" ", args.Skip(1).Select(Quote).Concat(new[] { "--remote-helper", pipeName, sessionId }));
                Process helper = Process.Start(new ProcessStartInfo(args[0], arguments) { UseShellExecute = false });
                IAsyncResult waiting = pipe.BeginWaitForConnection(null, null);
                if (!waiting.AsyncWaitHandle.WaitOne(60000))
                {
                    Console.Error.WriteLine("the helper did not connect");
                    return 1;
                }
                pipe.EndWaitForConnection(waiting);
                Print(Read(pipe));
                Ask(pipe, "frame", "monitor", "0", "quality", "60", "key", "true");
                Ask(pipe, "indicator", "actor", "admin@example.local", "capabilities", "view,control", "unattended", "false");
                // Gives the indicator time to paint, so the next frame carries it as a change.
                System.Threading.Thread.Sleep(1000);
                Ask(pipe, "frame", "monitor", "0", "quality", "60", "delta", "true");
                Ask(pipe, "curtain", "on", "true");
                Ask(pipe, "curtain", "on", "false");
                Ask(pipe, "input", "block", "true");
                Ask(pipe, "keepalive");
                Ask(pipe, "input", "block", "false");
                Ask(pipe, "close");
                helper.WaitForExit(30000);
                Console.WriteLine("helper exited: " + (helper.HasExited ? helper.ExitCode.ToString() : "no"));
            }
            return 0;
        }

        private static void Ask(Stream pipe, string type, params string[] values)
        {
            RemoteMessage request = RemoteMessage.Request(type);
            for (int i = 0; i + 1 < values.Length; i += 2) request.Values[values[i]] = values[i + 1];
            Write(pipe, request);
            Print(Read(pipe));
        }

        private static void Print(RemoteMessage reply)
        {
            Dictionary<string, string> values = reply.Values ?? new Dictionary<string, string>();
            string text = reply.Type + " " + string.Join(" ", values.Select(pair => pair.Key + "=" + pair.Value));
            if (reply.Data != null) text += " data=" + reply.Data.Length + " bytes";
            if (reply.Error != null) text += " error=" + reply.Error;
            Console.WriteLine(text);
        }

        // The helper's local framing: a four-byte length in machine byte order, then the JSON.
        private static void Write(Stream stream, RemoteMessage message)
        {
            byte[] body = RemoteMessageJson.Serialize(message);
            stream.Write(BitConverter.GetBytes(body.Length), 0, 4);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        private static RemoteMessage Read(Stream stream)
        {
            return RemoteMessageJson.Deserialize(Exact(stream, BitConverter.ToInt32(Exact(stream, 4), 0)));
        }

        private static byte[] Exact(Stream stream, int length)
        {
            byte[] data = new byte[length];
            for (int offset = 0, read; offset < length; offset += read)
                if ((read = stream.Read(data, offset, length - offset)) <= 0) throw new EndOfStreamException("the helper closed the pipe");
            return data;
        }

        private static string Quote(string value)
        {
            return value.IndexOf(' ') >= 0 ? "\"" + value + "\"" : value;
        }
    }
}
