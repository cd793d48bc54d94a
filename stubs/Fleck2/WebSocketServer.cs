// Stand-in for the Fleck2 package (no version of Fleck or Fleck2 is served): only the members
// ExECM calls. The WebSocket protocol and TLS are handed on to WebSocketSharp-netstandard.
using Fleck2.Interfaces;
using System;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck2.Interfaces
{
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
        void Send(string message);
    }

    public interface IWebSocketConnectionInfo
    {
        string Origin { get; }
    }
}

namespace Fleck2
{
    public class WebSocketServer : IDisposable
    {
        private readonly WebSocketSharp.Server.WebSocketServer server;

        public X509Certificate2 Certificate { get; set; }

        public WebSocketServer(string location)
        {
            server = new WebSocketSharp.Server.WebSocketServer(location);
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            if (Certificate != null)
            {
                server.SslConfiguration.ServerCertificate = Certificate;
                server.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
            }
            // Only the path "/" is served here, whereas Fleck hands a connection on any request
            // path to the same handler.
            server.AddWebSocketService<Connection>("/", connection => config(connection));
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
        }

        private class Connection : WebSocketBehavior, IWebSocketConnection, IWebSocketConnectionInfo
        {
            private Action onOpen = () => { };
            private Action onClose = () => { };
            private Action<string> onMessage = message => { };

            Action IWebSocketConnection.OnOpen { get { return onOpen; } set { onOpen = value; } }
            Action IWebSocketConnection.OnClose { get { return onClose; } set { onClose = value; } }
            Action<string> IWebSocketConnection.OnMessage { get { return onMessage; } set { onMessage = value; } }

            IWebSocketConnectionInfo IWebSocketConnection.ConnectionInfo { get { return this; } }
            string IWebSocketConnectionInfo.Origin { get { return Context.Origin; } }

            void IWebSocketConnection.Send(string message)
            {
                Send(message);
            }

            protected override void OnOpen()
            {
                onOpen();
            }

            protected override void OnClose(CloseEventArgs e)
            {
                onClose();
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                onMessage(e.Data);
            }
        }
    }
}
