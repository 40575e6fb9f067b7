// Example: one remote session through a broker, as the admin console and the endpoint agent use
// the library. Both sides race the same two routes (the first unreachable), wrap the winning
// connection in RemoteSecureChannel with the session secret and exchange one message each way.
// Usage: BrokerSession <broker host> <broker port> <broker certificate SHA-256>
using System;
using System.Collections.Generic;
using PelmeVia.Remote.Protocol;

namespace PelmeVia.Examples
{
    internal static class BrokerSession
    {
        private static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: BrokerSession <broker host> <broker port> <broker certificate SHA-256>");
                return 2;
            }
            var routes = new List<RemoteBrokerRoute>
            {
                new RemoteBrokerRoute("127.0.0.1", 1, args[2], "unreachable route", 0),
                new RemoteBrokerRoute(args[0], int.Parse(args[1]), args[2], "broker", 200)
            };
            // The admin creates the session and hands its id and secret to the endpoint out of band.
            string sessionId = Guid.NewGuid().ToString("D");
            byte[] secret = RemoteKeyDerivation.NewSessionSecret();

            using (RemoteBrokerRouteResult endpointRoute = RemoteBrokerRouteConnector.ConnectFirst(routes, sessionId, "endpoint", secret, 3000, 10000, route => Console.WriteLine("endpoint trying " + route)))
            using (RemoteBrokerRouteResult adminRoute = RemoteBrokerRouteConnector.ConnectFirst(routes, sessionId, "admin", secret, 3000, 10000, route => Console.WriteLine("admin trying " + route)))
            {
                Console.WriteLine("endpoint connected through: " + endpointRoute.Route.Description);
                Console.WriteLine("admin connected through: " + adminRoute.Route.Description);
                var endpoint = new RemoteSecureChannel(endpointRoute.Connection.Stream, secret, "endpoint");
                var admin = new RemoteSecureChannel(adminRoute.Connection.Stream, secret, "admin");

                RemoteMessage request = RemoteMessage.Request("system.info");
                request.Values["detail"] = "short";
                admin.Send(request);
                RemoteMessage received = endpoint.Receive();
                Console.WriteLine("endpoint received: " + received.Type + " detail=" + received.Values["detail"]);

                var reply = new RemoteMessage { Type = "system.info", RequestId = received.RequestId, Values = new Dictionary<string, string> { { "machine", Environment.MachineName } } };
                endpoint.Send(reply);
                RemoteMessage answer = admin.Receive();
                Console.WriteLine("admin received: " + answer.Type + " machine=" + answer.Values["machine"] + (answer.RequestId == request.RequestId ? " (same request id)" : ""));
            }
            return 0;
        }
    }
}
