/*
 * Exercises the user commands of CryptosProxy on the shared server. Before each test the
 * constructor resets the accounts file to a new administration key. That administrator creates an
 * account named user whose base path is a fresh temporary folder, and the test signs in as that
 * user. Dispose deletes the folder afterwards. Tests check the exact status strings and then
 * inspect the files on disk.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using CryptosProxyNS;
using Xunit;

namespace CryptosTests
{
    [Collection("server")]
    public class UserTests : IDisposable
    {
        readonly ServerFixture server;
        readonly string strFolder = Path.Combine(Path.GetTempPath(), "cryptos-files-" + Guid.NewGuid().ToString("N"));
        readonly string strBasePath;
        readonly string strUserKey;
        readonly CryptosProxy admin, user;

        public UserTests(ServerFixture server)
        {
            this.server = server;
            strBasePath = Path.Combine(strFolder, "account");
            Directory.CreateDirectory(strBasePath);
            string strAdminPublicKey, strUserPublicKey;
            string strAdminKey = ServerFixture.NewKey(out strAdminPublicKey);
            strUserKey = ServerFixture.NewKey(out strUserPublicKey);
            // Resetting the file removes the user account from the previous test, so the create
            // below does not meet an existing name.
            server.WriteAccounts(strAdminPublicKey);
            admin = server.Open(strAdminKey);
            Assert.Equal("Created account.", admin.Administration_CreateAccount("user", strUserPublicKey, strBasePath));
            user = server.Open(strUserKey);
        }

        public void Dispose()
        {
            Directory.Delete(strFolder, true);
        }

        [Fact]
        public void User_AuthenticatesWithTheDecryptedBasePath_WhichTheServerChecks()
        {
            Assert.False(user.bAdministration);
            Assert.Equal("Created directory.", user.CreateDirectory("Größe"));
            Assert.True(Directory.Exists(Path.Combine(strBasePath, "Größe")));

            string strAccounts = File.ReadAllText(server.AccountsFile);
            int iHash = strAccounts.IndexOf("<BasePathHash>") + "<BasePathHash>".Length;
            // Puts a '0' in front of the stored hash, so it no longer matches the base path;
            // Connect still succeeds and only Authenticate fails.
            File.WriteAllText(server.AccountsFile, strAccounts.Insert(iHash, "0"));
            CryptosProxy proxy = new CryptosProxy(strUserKey);
            Assert.StartsWith("Connected.", proxy.Connect(server.Url));
            Assert.StartsWith("Error: Couldn't verify base path.", proxy.Authenticate());
        }

        [Fact]
        public void Files_AreSentWholeInSegmentsAndAppended_AndReadBackInSegments()
        {
            byte[] bData = new byte[150000];
            // The fixed seed gives the same 150000 bytes on every run.
            new Random(7).NextBytes(bData);
            string strSource = Path.Combine(strFolder, "source.bin");
            File.WriteAllBytes(strSource, bData);

            Assert.Equal("Created file whole.bin.", user.WriteFile(strSource, "whole.bin"));
            // Segments start at 0, 65536 and 131072; the last call asks for 65536 bytes but only
            // 18928 remain, and the three appended pieces rebuild the whole file.
            for (long lStart = 0; lStart < bData.Length; lStart += 65536)
                Assert.Equal("Wrote file segment from source.bin.", user.WriteFileSegment(strSource, lStart, 65536, "segments.bin"));
            Assert.Equal(bData, File.ReadAllBytes(Path.Combine(strBasePath, "whole.bin")));
            Assert.Equal(bData, File.ReadAllBytes(Path.Combine(strBasePath, "segments.bin")));

            Assert.Equal("Wrote data to file log.txt.", user.WriteData("log.txt", Encoding.ASCII.GetBytes("ab"), false));
            // The second write appends, giving abcd.
            user.WriteData("log.txt", Encoding.ASCII.GetBytes("cd"), true);
            Assert.Equal("abcd", File.ReadAllText(Path.Combine(strBasePath, "log.txt")));

            MemoryStream read = new MemoryStream();
            int iTotalSegments = 1;
            // iTotalSegments starts at 1 so the loop runs at least once; the first ReadFile
            // replaces it with the real count, here 3, and the loop goes on to fetch the rest.
            for (int i = 0; i < iTotalSegments; i++)
            {
                byte[] bSegment;
                Assert.Equal("Read file segments.bin.", user.ReadFile("segments.bin", i, out iTotalSegments, out bSegment));
                read.Write(bSegment, 0, bSegment.Length);
            }
            Assert.Equal(3, iTotalSegments);
            Assert.Equal(bData, read.ToArray());
        }

        [Fact]
        public void FilesAndFolders_AreMovedCopiedReadAndDeleted()
        {
            user.WriteData("a.txt", Encoding.ASCII.GetBytes("a"), false);
            Assert.Equal("Copied file.", user.CopyFile("a.txt", "b.txt"));
            Assert.Equal("Moved file.", user.MoveFile("b.txt", "c.txt"));
            Assert.Equal("Created directory.", user.CreateDirectory("folder"));
            Assert.Equal("Moved directory.", user.MoveDirectory("folder", "moved"));

            ArrayList subdirectories, files;
            Assert.Equal("Directory read.", user.ReadDirectory("", out subdirectories, out files));
            Assert.Equal(new object[] { "moved" }, subdirectories.ToArray());
            // Sorted because the order in which the server lists files is not relied on.
            files.Sort();
            Assert.Equal(new object[] { "a.txt", "c.txt" }, files.ToArray());

            Assert.Equal("Deleted file.", user.DeleteFile("c.txt"));
            Assert.Equal("Deleted directory.", user.DeleteDirectory("moved"));
            // Only a.txt is left: b.txt was moved to c.txt, and c.txt and the moved folder were
            // deleted.
            Assert.Equal(new[] { Path.Combine(strBasePath, "a.txt") }, Directory.GetFileSystemEntries(strBasePath));
        }

        [Fact]
        public void FileCommands_RefuseMissingOrUnnamedFiles_AndKeepRelativePathsBelowTheBasePath()
        {
            int iTotalSegments;
            byte[] bData;
            Assert.StartsWith("Error: File does not exist.", user.ReadFile("missing.bin", 0, out iTotalSegments, out bData));
            // An empty name returns a message without the "Error:" prefix.
            Assert.Equal("Filename not specified.", user.ReadFile("", 0, out iTotalSegments, out bData));

            // The ".." is not followed: the file lands in the base path, not in its parent.
            user.WriteData("../outside.txt", Encoding.ASCII.GetBytes("x"), false);
            Assert.False(File.Exists(Path.Combine(strFolder, "outside.txt")));
            Assert.True(File.Exists(Path.Combine(strBasePath, "outside.txt")));
        }

        [Fact]
        public void Commands_ReturnAnError_WhenTheServerHoldsNoSession()
        {
            Assert.Equal("Disconnected.", user.Disconnect());
            ArrayList subdirectories, files;
            // With no session on the server, the reply fails the proxy's signature check.
            Assert.Equal("Error: Server response was not properly signed.", user.ReadDirectory("", out subdirectories, out files));
        }

        [Fact]
        public void Commands_AreRefusedInTheOtherKindOfSession()
        {
            ArrayList accounts, subdirectories, files;
            // A user session refuses administration commands, and an administration session
            // refuses file commands.
            Assert.Equal("Error: Not logged in with administrative access.", user.Administration_ReadAccounts(out accounts));
            Assert.Equal("Error: Not logged in with user access.", admin.ReadDirectory("", out subdirectories, out files));
        }
    }
}
