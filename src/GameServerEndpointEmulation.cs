/*
 * Emulates a game server's TCP endpoint. Start binds a listener on every interface at the port and
 * begins an asynchronous accept. Each accepted client gets a background task that writes a fixed
 * UTF-8 text every five seconds, and the accept callback re-arms itself so further clients keep
 * being accepted.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace GameplayServerMetrics
{
    class GameServerEndpointEmulation
    {
        private int _port;

        public GameServerEndpointEmulation(int port)
        {
            _port = port;
        }

        public void Start()
        {
            Console.WriteLine($"... Listener started on port {_port}");

            TcpListener listener = new TcpListener(new IPEndPoint(IPAddress.Any, _port));
            listener.Start();
            AcceptClient(listener);
        }

        void AcceptClient(TcpListener listener)
        {
            Console.WriteLine($"... Start accepting TCP connection");

            listener.BeginAcceptTcpClient(new AsyncCallback(DoAcceptClient), listener);
        }

        void DoAcceptClient(IAsyncResult asyncResult)
        {
            TcpListener listener = (TcpListener)asyncResult.AsyncState;
            TcpClient client = listener.EndAcceptTcpClient(asyncResult);

            Console.WriteLine($"... New client accepted");

            Task.Run(() => {
                try
                {
                    // Connected reflects the last socket operation, so a client that has gone away
                    // is usually noticed when a write throws IOException rather than by this test.
                    while (client.Connected)

                    {
                        client.GetStream().Write(Encoding.UTF8.GetBytes($"Gameplay data..."));
                        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(5));
                    }
                }
                catch (IOException)
                {
                    // The client went away while data was being written.
                }

                client.Close();
                Console.WriteLine($"Client connection closed");
            });
            // Re-arming after each accept keeps one pending accept outstanding at a time.
            AcceptClient(listener);
        }
    }
}
