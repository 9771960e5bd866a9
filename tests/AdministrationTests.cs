/*
 * Drives the administration commands of CryptosProxy against the shared test server. The
 * constructor runs before each test: it makes a new administration key pair and rewrites the
 * accounts file with only that public key, so no test sees accounts or keys left by another. Each
 * test then signs in through ServerFixture.Open and checks the exact status strings the proxy
 * returns.
 */
using System.Collections;
using System.IO;
using CryptosProxyNS;
using Xunit;

namespace CryptosTests
{
    /// <summary>
    /// Shares one running server with every class in the "server" collection, whose tests xunit
    /// runs one at a time, so the accounts file is not rewritten under a running test.
    /// </summary>
    [Collection("server")]
    public class AdministrationTests
    {
        readonly ServerFixture server;
        readonly string strAdminKey, strAdminPublicKey;

        public AdministrationTests(ServerFixture server)
        {
            this.server = server;
            strAdminKey = ServerFixture.NewKey(out strAdminPublicKey);
            server.WriteAccounts(strAdminPublicKey);
        }

        [Fact]
        public void Administrator_ConnectsAndAuthenticatesWithTheKeyInTheFile()
        {
            Assert.True(server.Open(strAdminKey).bAdministration);
        }

        [Fact]
        public void EmptyAdministrationKey_GoesToTheFirstClient_AndOtherKeysAreRefused()
        {
            // An empty administration element hands administration to the first client that
            // authenticates, and the server then writes that client's public key into the file.
            server.WriteAccounts("");
            Assert.True(server.Open(strAdminKey).bAdministration);
            Assert.Contains("<CryptosAdministration>" + strAdminPublicKey + "</CryptosAdministration>", File.ReadAllText(server.AccountsFile));

            string strOtherPublicKey;
            CryptosProxy other = new CryptosProxy(ServerFixture.NewKey(out strOtherPublicKey));
            // The administration slot is now taken, so a second key matches neither the
            // administration key nor any account.
            Assert.Equal("Error: Connection failed: Error: No matching user account.", other.Connect(server.Url));
            Assert.False(other.bConnected);
        }

        [Fact]
        public void OtherClientVersion_IsRefused()
        {
            CryptosProxy proxy = new CryptosProxy(strAdminKey);
            // A version other than the proxy's own is refused already during Connect, before any
            // authentication.
            proxy.strClientVersion = "2.0";
            Assert.StartsWith("Error: Connection failed: Error: Can't communicate with client version 2.0", proxy.Connect(server.Url));
        }

        [Fact]
        public void Accounts_AreCreatedShownEditedAndDeleted()
        {
            CryptosProxy admin = server.Open(strAdminKey);
            string strKeyAccountPublicKey, strBobPublicKey, strCarolPublicKey;
            ServerFixture.NewKey(out strKeyAccountPublicKey);
            ServerFixture.NewKey(out strBobPublicKey);
            string strCarolKey = ServerFixture.NewKey(out strCarolPublicKey);
            string strCarolPath = Path.Combine(server.Site, "carol");
            Directory.CreateDirectory(strCarolPath);

            // The name "Key" also stands in the key's tags, which an edit must leave as they are.
            Assert.Equal("Created account.", admin.Administration_CreateAccount("Key", strKeyAccountPublicKey, "/srv/key"));
            Assert.Equal("Created account.", admin.Administration_CreateAccount("bob", strBobPublicKey, "/srv/bob"));
            // A second create with an existing name and key is refused even with another base
            // path.
            Assert.StartsWith("Error: This account already exists.", admin.Administration_CreateAccount("Key", strKeyAccountPublicKey, "/srv/other"));
            ArrayList accounts;
            Assert.Equal("Accounts returned.", admin.Administration_ReadAccounts(out accounts));
            // Accounts are listed in creation order, each as { name, public key }; base paths are
            // not returned.
            Assert.Equal(new object[] { new[] { "Key", strKeyAccountPublicKey }, new[] { "bob", strBobPublicKey } }, accounts.ToArray());

            // The edited account takes the new key and base path: carol can sign in with them.
            Assert.Equal("Edited account.", admin.Administration_EditAccount("Key", strKeyAccountPublicKey, "carol", strCarolPublicKey, strCarolPath));
            // Open asserts that carol connects and authenticates; the false flag shows she signs
            // in as a user, not as administrator.
            Assert.False(server.Open(strCarolKey).bAdministration);

            Assert.Equal("Deleted account.", admin.Administration_DeleteAccount("bob", strBobPublicKey));
            // Deleting the same account twice fails the second time.
            Assert.StartsWith("Error: This account doesn't exist.", admin.Administration_DeleteAccount("bob", strBobPublicKey));
            admin.Administration_ReadAccounts(out accounts);
            Assert.Equal(new object[] { new[] { "carol", strCarolPublicKey } }, accounts.ToArray());
        }

        [Fact]
        public void SetKey_ReplacesTheAdministrationKey()
        {
            CryptosProxy admin = server.Open(strAdminKey);
            string strNewPublicKey;
            string strNewKey = ServerFixture.NewKey(out strNewPublicKey);

            // SetKey takes the new private key, but the file stores only its public key, and the
            // current session keeps working until it disconnects.
            Assert.Equal("Changed administration key.", admin.Administration_SetKey(strNewKey));
            Assert.Contains("<CryptosAdministration>" + strNewPublicKey + "</CryptosAdministration>", File.ReadAllText(server.AccountsFile));
            ArrayList accounts;
            Assert.Equal("Accounts returned.", admin.Administration_ReadAccounts(out accounts));
            Assert.Equal("Disconnected.", admin.Disconnect());

            Assert.Equal("Error: Connection failed: Error: No matching user account.", new CryptosProxy(strAdminKey).Connect(server.Url));
            Assert.True(server.Open(strNewKey).bAdministration);
        }

        [Fact]
        public void Commands_ReturnAnError_WhenTheServerHasStopped()
        {
            // A separate server on its own port and site, so stopping it leaves the shared one
            // running.
            ServerFixture stopped = new ServerFixture();
            stopped.WriteAccounts(strAdminPublicKey);
            CryptosProxy admin = stopped.Open(strAdminKey);
            stopped.Dispose();
            ArrayList accounts;
            // The failed call comes back as a returned string starting with "Error: " rather than
            // as an exception.
            Assert.StartsWith("Error: ", admin.Administration_ReadAccounts(out accounts));
        }

        [Fact]
        public void Disconnect_EndsTheSession_AndAProxyNotConnectedRefusesToAuthenticateOrDisconnect()
        {
            CryptosProxy admin = server.Open(strAdminKey);
            Assert.Equal("Disconnected.", admin.Disconnect());
            // After disconnecting, a second Disconnect and a later Authenticate are both refused.
            Assert.Equal("Error: Not connected.", admin.Disconnect());
            Assert.Equal("Error: Not ready to authenticate.", admin.Authenticate());
        }
    }
}
