/*
 * Ways to find this server's public IP endpoint: a fixed IP, the Kubernetes node's external IP
 * looked up through the cluster API, or a DNS name resolved to its first IPv4 address. TryResolve
 * reports failure by returning false. On failure, Resolve returns null for the Kubernetes resolver
 * and throws UnableResolveHostException for the DNS resolver.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace GameplayServerMetrics.Server.Matchmaking
{
    public class UnableResolveHostException : Exception
    {
        public UnableResolveHostException(string host) : base($" Unable to resolve host: {host}")
        {
        }
    }

    public class StaticIpResolver : IPublicHostResolver
    {
        private readonly IPEndPoint _endpoint;

        public StaticIpResolver(string ip, int port)
        {
            // IPAddress.Parse throws FormatException for malformed text, so a bad address fails at
            // construction and TryResolve can always succeed.
            _endpoint = new IPEndPoint(IPAddress.Parse(ip), port);
        }

        public IPEndPoint Resolve()
        {
            if (TryResolve(out IPEndPoint endpoint)) return endpoint;
            return null;
        }

        public bool TryResolve(out IPEndPoint endpoint)
        {
            endpoint = _endpoint;
            return true;
        }
    }


    public class KubernetisNodeResolver : IPublicHostResolver
    {
        public int Port { get; }

        public KubernetisNodeResolver(int port)
        {
            Port = port;
        }

        public IPEndPoint Resolve()
        {
            return TryResolve(out IPEndPoint endpoint) ? endpoint : null;
        }

        public bool TryResolve(out IPEndPoint endpoint)
        {
            endpoint = null;
            try
            {
                // Blocking on .Result wraps failures in AggregateException. Any failure, such as a
                // missing token file, an unreachable API, no ExternalIP entry or an unparsable
                // address, is caught below and yields false.
                string ip = GetPublicIp().Result;

                IPAddress address = IPAddress.Parse(ip);
                endpoint = new IPEndPoint(address, Port);

                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        private static async Task<string> GetPublicIp()
        {
            // The service-account token mounted into the pod authenticates the request to the API
            // server.
            string token = System.IO.File.ReadAllText("/var/run/secrets/kubernetes.io/serviceaccount/token");
            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (message, certificate, chain, sslPolicyErrors) => ValidateClusterCertificate(certificate, sslPolicyErrors)
            };
            using (var client = new HttpClient(handler))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                
                string host = Environment.GetEnvironmentVariable("KUBERNETES_SERVICE_HOST");
                string port = Environment.GetEnvironmentVariable("KUBERNETES_SERVICE_PORT");

                string nodeName = Environment.GetEnvironmentVariable("NODE_NAME");
          
                // The API server's address comes from KUBERNETES_SERVICE_HOST and
                // KUBERNETES_SERVICE_PORT, and the node to look up comes from NODE_NAME.
                var response = await client.GetAsync($"https://{host}:{port}/api/v1/nodes/{nodeName}");

                var content = await response.Content.ReadAsStringAsync();

                var node = JsonConvert.DeserializeObject<Node>(content);
                // First throws InvalidOperationException when the node lists no ExternalIP
                // address.
                return node.status.addresses.First(a => a.type.Equals("ExternalIP")).address;
            }
        }

        /// <summary>
        /// A certificate that passes the system checks is accepted as is; a missing certificate or
        /// a name mismatch is refused. Any other chain error is rechecked against the cluster CA
        /// from ca.crt. The CA is supplied as an extra store, unknown-root errors are allowed
        /// because that CA is not in the system store, and the chain is accepted only if its root
        /// has the CA's thumbprint, so a chain ending at any other root is refused.
        /// </summary>
        private static bool ValidateClusterCertificate(X509Certificate2 certificate, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None) return true;
            if (certificate == null || (sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0) return false;

            var authority = new X509Certificate2("/var/run/secrets/kubernetes.io/serviceaccount/ca.crt");
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                chain.ChainPolicy.ExtraStore.Add(authority);

                if (!chain.Build(certificate)) return false;

                var root = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
                return root.Thumbprint == authority.Thumbprint;
            }
        }

        /// <summary>
        /// The minimal shape of the node JSON: only status.addresses, with each entry's type and
        /// address, is read, and other fields are ignored.
        /// </summary>
        [Serializable]
        public class Node
        {
            public Status status;

            [Serializable]
            public class Status
            {
                public Address[] addresses;

                [Serializable]
                public class Address
                {
                    public string type;
                    public string address;
                }
            }
        }
    }

    public class StaticHostResolver : IPublicHostResolver
    {
        private readonly string host;
        private readonly int port;

        public StaticHostResolver(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        public IPEndPoint Resolve()
        {
            if (TryResolve(out IPEndPoint endpoint)) return endpoint;
            throw new UnableResolveHostException(host);
        }

        public bool TryResolve(out IPEndPoint endpoint)
        {
            try
            {
                // Each call does a fresh DNS lookup and takes the first IPv4 address. A host with
                // only IPv6 addresses makes First throw, which is caught as a failure.
                IPAddress address = new IPAddress(Dns.GetHostEntry(host)
                                        .AddressList.First(addr => addr.AddressFamily == AddressFamily.InterNetwork).GetAddressBytes());

                endpoint = new IPEndPoint(address, port);
                return true;
            }
            catch (Exception e)
            {
                endpoint = null;
                return false;
            }
        }
    }

}
