/*
 * Starts serve.sh for a fresh site folder on a free port and waits until the service answers;
 * Dispose stops it and deletes the folder. Tests reach it through Url, AccountsFile and Site,
 * reset the accounts file with WriteAccounts, and sign in with Open. NewKey supplies the key
 * pairs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CryptosNS;
using CryptosProxyNS;
using Xunit;

namespace CryptosTests
{
    /// <summary>
    /// Starts the web service with the README's start command, serve.sh, on a free loopback port
    /// in a temporary site folder, once for all the tests of the "server" collection.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public readonly string Site = Path.Combine(Path.GetTempPath(), "cryptos-site-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        readonly Process server;

        public ServerFixture()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the test output folder until it reaches the folder holding serve.sh.
            while (!File.Exists(Path.Combine(root, "serve.sh")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            // Port 0 lets the system pick a free port; the listener is stopped again so serve.sh
            // can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port + "/Cryptos/Cryptos.asmx";
            // The script path and the site are quoted for bash because they may contain spaces.
            server = Process.Start(new ProcessStartInfo("bash", "\"" + root + "/serve.sh\" " + port + " \"" + Site + "\"") { UseShellExecute = false });
            try
            {
                for (int i = 0; ; i++)
                {
                    try
                    {
                        using (WebClient client = new WebClient())
                            client.DownloadString(Url + "?wsdl");
                        return;
                    }
                    catch (WebException) when (i < 120 && !server.HasExited)
                    {
                        Thread.Sleep(500);
                    }
                }
            }
            catch
            {
                Dispose();   // xunit does not dispose a fixture whose constructor failed
                throw;
            }
        }

        public void Dispose()
        {
            // Sends SIGTERM to the bash process and waits up to 30 seconds for it to exit before
            // the site folder is removed with everything in it.
            Process.Start("kill", "-TERM " + server.Id).WaitForExit();
            server.WaitForExit(30000);
            Directory.Delete(Site, true);
        }

        public string AccountsFile { get { return Path.Combine(Site, "Cryptos Accounts.xml"); } }

        public void WriteAccounts(string strAdministrationKey)
        {
            // Replaces the whole file, so every account is dropped and only the administration key
            // remains; an empty key leaves the element empty.
            File.WriteAllText(AccountsFile, "<Cryptos><CryptosAdministration>" + strAdministrationKey + "</CryptosAdministration></Cryptos>");
        }

        public static string NewKey(out string strPublicKey)
        {
            string strPrivateKey;
            Encryption.RSA_GenerateKeys(out strPublicKey, out strPrivateKey);
            return strPrivateKey;
        }

        /// <summary>Connects and authenticates as the client does on "Connect and Authenticate".</summary>
        public CryptosProxy Open(string strPrivateKey)
        {
            CryptosProxy proxy = new CryptosProxy(strPrivateKey);
            Assert.StartsWith("Connected. Challenge = ", proxy.Connect(Url));
            Assert.Equal("Authenticated.", proxy.Authenticate());
            return proxy;
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
