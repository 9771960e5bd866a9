/*
 * Runs a session-based web service that lets a client work with files and directories under an
 * account's base path, using signed and encrypted backtick-separated messages. A client first
 * sends "Begin`version`key". Cryptos_Begin makes a server RSA key pair, matches the client key
 * against the accounts XML file or the administration key, and stores keys, a Rijndael password, a
 * challenge, the base path and flags in the ASP.NET session. Each later message is checked against
 * the stored client key, decrypted, and must carry a strictly increasing token; Operation then
 * sends it to one handler by its command word. Only Authenticate is accepted before
 * authentication, and Operation encrypts and signs whatever reply the handler leaves.
 */
namespace CryptosNS
{
	using System;
	using System.Data;
	using System.Web;
	using System.Web.SessionState;
	using System.Web.Services;
	using System.Security.Cryptography;
	using System.Text;
	using System.Text.RegularExpressions;

	// Web service giving signed and encrypted access to files below an account's base path.
	[WebService]
	[WebServiceBinding(ConformsTo=WsiProfiles.BasicProfile1_1)]
	public class Cryptos : System.Web.Services.WebService
	{
		/// <summary>
		/// Chooses how a message or reply is transformed: None leaves it as is, Rinjdael uses the
		/// session's Rijndael password, and RSA uses the server private key to decrypt and the
		/// client public key to encrypt.
		/// </summary>
		public enum EncryptionMethod { None, Rinjdael, RSA };

		/// <summary>
		/// Single entry point for every request; EnableSession is required because all protocol
		/// state lives in Session between calls. Returns false when any step threw, and strResponse
		/// then carries "Error: " plus the message, still encrypted and signed as the chosen method
		/// and keys allow.
		/// </summary>
		[WebMethod(EnableSession=true)]
		public bool Operation(string strMessage, string strSignature, EncryptionMethod enumMessageEncryption, out string strResponse, out string strResponseSignature, out EncryptionMethod enumResponseEncryption)
		{
			// Start empty so the encrypt and sign steps after the catch always see a string, even
			// when an exception skips the session reads.
			string strClientPublicKey = "";
			string strServerPrivateKey = "";
			string strRijndael = "";
			bool bSucceeded = true;
			// Out parameters must be assigned on every path, including the catch.
			strResponse = strResponseSignature = "";
			// Stays None until a handler picks a method, so a failure before that returns its
			// error text unencrypted.
			enumResponseEncryption = EncryptionMethod.None;

			try
			{
				// A handshake is handled before any session read, because the session values do
				// not exist until Cryptos_Begin stores them.
				if(strMessage.StartsWith("Begin`"))
				{
					Cryptos_Begin(strMessage, strSignature, out strResponse, ref enumResponseEncryption);
					// Read after Cryptos_Begin so the reply is signed with the key pair just made;
					// an exception inside Begin skips these lines, leaving the keys empty and the
					// reply unsigned.
					strServerPrivateKey = (string)Session["strServerPrivateKey"];
					strClientPublicKey = (string)Session["strClientPublicKey"];
				}
				else
				{
					// Without a successful Begin in this session these values are null, and the
					// unboxing casts below throw, so the call ends as an error.
					strServerPrivateKey = (string)Session["strServerPrivateKey"];
					strClientPublicKey = (string)Session["strClientPublicKey"];
					strRijndael = (string)Session["strRijndael"];
					int iLastToken = (int)Session["iLastToken"];

					// bAuthenticated is set false by Begin and true only by a successful
					// Authenticate; bAdministration records whether the key matched the
					// administration key.
					bool bAuthenticated = (bool)Session["bAuthenticated"];
					bool bAdministration = (bool)Session["bAdministration"];
					
					// The signature covers the message as sent, which is the ciphertext when the
					// message is encrypted, so it is checked before decryption.
					if(Encryption.RSA_VerifyString(strSignature, strMessage, strClientPublicKey) == false)
						throw new Exception("Couldn't verify message signature.");

					// decrypt message
					if(enumMessageEncryption == EncryptionMethod.Rinjdael)
						strMessage = Encryption.Rijn_DecryptString(strMessage, strRijndael);
					else if(enumMessageEncryption == EncryptionMethod.RSA)
						strMessage = Encryption.RSA_DecryptString(strMessage, strServerPrivateKey);
					
					// check token
					string [] strParts = strMessage.Split('`');
					// The first field is the token; a non-numeric value makes int.Parse throw and
					// the call fails.
					int iToken = int.Parse(strParts[0]);
					// Tokens must strictly increase within a session, and Begin resets the last
					// token to 0. For example, after token 5, a second 5 is rejected and 6 is
					// accepted and stored.
					if(iToken <= iLastToken)
						throw new Exception("Token validation failed.");
					// Stored before the syntax and command checks, so a token is used up even if
					// the command then fails.
					Session["iLastToken"] = iToken;

					// Split always returns at least one element, so only the command field can be
					// missing here.
					if(strParts.Length < 2)
						throw new Exception("Incorrect syntax.");

					// client is authenticating
					if(strParts[1] == "Authenticate")
					{
						// Authenticate may succeed only once per handshake; a new Begin is needed
						// to run it again.
						if(bAuthenticated == true)
							throw new Exception("Already authenticated.");

						Cryptos_Authenticate(strParts, out strResponse, ref enumResponseEncryption);
					}

					// requires authentication
					else
					{
						// Every command except Authenticate requires a completed challenge
						// exchange.
						if(bAuthenticated == false)
							throw new Exception("Not authenticated.");
					
						// Disconnect is open to both administrator and account sessions.
						if(strParts[1] == "Disconnect")
							Cryptos_Disconnect(strParts, out strResponse, ref enumResponseEncryption);

						// administration
						else if(bAdministration == true)
						{
							// An administrator session can run only these five commands and
							// Disconnect; file and directory commands fall into the default case
							// and fail.
							switch(strParts[1])
							{
								case "SetKey":
									Cryptos_Administration_SetKey(strParts, out strResponse, ref enumResponseEncryption);
									break;
								case "ReadAccounts":
									Cryptos_Administration_ReadAccounts(strParts, out strResponse, ref enumResponseEncryption);
									break;
								case "CreateAccount":
									Cryptos_Administration_CreateAccount(strParts, out strResponse, ref enumResponseEncryption);
									break;
								case "EditAccount":
									Cryptos_Administration_EditAccount(strParts, out strResponse, ref enumResponseEncryption);
									break;
								case "DeleteAccount":
									Cryptos_Administration_DeleteAccount(strParts, out strResponse, ref enumResponseEncryption);
									break;
								default:
									throw new Exception("Unknown command type '" + strParts[1] + "'.");
							}
						}

						// file & directory commands
						else
						{
							// ReadFile`[filename]`[64k block number]
							// ==> OK`[token]`[total # 64k blocks]`[base64 encoded data]"
							// <== Error`[token]
							if(strParts[1] == "ReadFile")
								Cryptos_ReadFile(strParts, out strResponse, ref enumResponseEncryption);

							// WriteFile`[filename]`[append]`[base64 encoded data]
							// ==> OK`[token]
							// <== Error`[token]
							else if(strParts[1] == "WriteFile")
								Cryptos_WriteFile(strParts, out strResponse, ref enumResponseEncryption);

							// MoveFile`[source filename]`[destination filename]
							// ==> OK`[token]
							// <== Error`[token]
							else if(strParts[1] == "MoveFile")
								Cryptos_MoveFile(strParts, out strResponse, ref enumResponseEncryption);

							// CopyFile`[source filename]`[destination filename]
							// ==> OK`[token]
							// <== Error`[token]
							else if(strParts[1] == "CopyFile")
								Cryptos_CopyFile(strParts, out strResponse, ref enumResponseEncryption);

							// DeleteFile`[filename]
							// ==> OK`[token]
							// <== Error`[token]
							else if(strParts[1] == "DeleteFile")
								Cryptos_DeleteFile(strParts, out strResponse, ref enumResponseEncryption);

							// CreateDirectory`[name]
							// ==> OK`[token]
							// <== Error`[token]
							else if(strParts[1] == "CreateDirectory")
								Cryptos_CreateDirectory(strParts, out strResponse, ref enumResponseEncryption);

							// MoveDirectory`[old_name]`[new_name]
							// ==> OK`[token]
							// <== Error`[token]
							else if(strParts[1] == "MoveDirectory")
								Cryptos_MoveDirectory(strParts, out strResponse, ref enumResponseEncryption);

							// ReadDirectory`[name]
							// ==> OK`[token]`[directory]`[directory]|[directory]|[directory]`[file]|[file]|[file]
							// <== Error`[token]
							else if(strParts[1] == "ReadDirectory")
								Cryptos_ReadDirectory(strParts, out strResponse, ref enumResponseEncryption);

							// DeleteDirectory`[name]
							// ==> OK
							// <== Error
							else if(strParts[1] == "DeleteDirectory")
								Cryptos_DeleteDirectory(strParts, out strResponse, ref enumResponseEncryption);

							else
								throw new Exception("Unknown command type '" + strParts[1] + "'.");
						}
					}
				}
			}
			catch(Exception e) // return a webservice method failure and an error message
			{
				// Handler messages often end in "`" and a random number, so error texts differ
				// between calls; the message is then encrypted below like a normal reply.
				strResponse = "Error: " + e.Message;
				bSucceeded = false;
			}

			// Runs after the catch, so errors raised after a handler set RSA are also encrypted.
			// Handlers set RSA first, and only a successful ReadFile switches to Rinjdael.
			if(enumResponseEncryption == EncryptionMethod.Rinjdael)
				strResponse = Encryption.Rijn_EncryptString(strResponse, strRijndael);
			else if(enumResponseEncryption == EncryptionMethod.RSA)
				strResponse = Encryption.RSA_EncryptString(strResponse, strClientPublicKey);

			// The signature covers the final string, including any encryption applied above, and
			// is left empty when there is no server key, as after a failed Begin.
			if(strServerPrivateKey != null && strServerPrivateKey.Length != 0) // if server can generate a signature, generate it and return
				strResponseSignature = Encryption.RSA_SignString(strResponse, strServerPrivateKey);
			return bSucceeded;
		}

		/// <summary>
		/// Performs the handshake: it checks the message syntax, client version and self-signature,
		/// finds the client key among the accounts or the administration tag, and stores the
		/// session state that Operation and Authenticate later read. It returns the server public
		/// key, the Rijndael password, a challenge and, for accounts, the stored base path,
		/// encrypted with RSA.
		/// </summary>
		private void Cryptos_Begin(string strMessage, string strSignature, out string strResponse, ref EncryptionMethod enumResponseEncryption)
		{
			// generate public and private keys

			// "Begin`[client version number]`[RSA public key]"
			// signature is required
			// returns OK`[administration]`[server public key]`[Rijndael session password]`[challenge]`[encrypted base path]

			string pub, pri;
			bool bAdministration = false;

			// A fresh key pair is made on every Begin, so restarting the handshake replaces the
			// previous server key.
			Encryption.RSA_GenerateKeys(out pub, out pri);
			Session["strServerPrivateKey"] = pri;
			// Cleared so a failed Begin leaves no client key from an earlier handshake in the
			// session.
			Session["strClientPublicKey"] = "";
			strResponse = "";

			// Exactly three fields, so a client version or key containing a backtick is rejected.
			string [] strParts = strMessage.Split('`');
			if(strParts.Length != 3)
				throw new Exception("Incorrect syntax - please use: Begin`[client version number]`[public key]");
			if(strSignature.Length == 0)
				throw new Exception("Message is unsigned.");

			string strClientVersionNumber = strParts[1];
			// An empty string means the version is compatible; any text is the reason for refusal.
			string strMessageValidation = ValidateClientVersionCompatibility(strClientVersionNumber);
			if(strMessageValidation.Length > 0)
				throw new Exception("Can't communicate with client version " + strClientVersionNumber + ": " + strMessageValidation);

			string strClientPublicKey = strParts[2];
			// The message is verified with the key it carries, which shows the sender holds the
			// matching private key; whether that key is allowed is decided by the account lookup
			// below.
			if(Encryption.RSA_VerifyString(strSignature, strMessage, strClientPublicKey) == false)
				throw new Exception("Couldn't verify signature.");

			// read accounts file
			string strAccountsPath = Server.MapPath(".") + "\\Cryptos Accounts.xml";
			
			// The accounts file sits next to the service in the folder that Server.MapPath(".")
			// returns; every administration handler reads and rewrites the same file.
			if(System.IO.File.Exists(strAccountsPath) == false)
				throw new Exception("Couldn't find the accounts file. Please contact the Cryptos system administrator.");
			System.IO.StreamReader sr = new System.IO.StreamReader(strAccountsPath);

			// Line breaks are removed because '.' in the patterns below does not match '\n', so an
			// account block written over several lines can still match.
			string strAccounts = sr.ReadToEnd().Replace("\r", "").Replace("\n", "");

			sr.Close();

			// parse accounts file
			bool bFound = false;
			// Captures the whole RSAKeyValue element, the stored base path and its hash from each
			// CryptosAccount block; lazy quantifiers take the nearest closing tags.
			Regex rExp = new Regex(@"<CryptosAccount>.*?(<RSAKeyValue>.*?</RSAKeyValue>).*?<BasePath>(.*?)</BasePath>.*?<BasePathHash>(.*?)</BasePathHash>.*?</CryptosAccount>");
			MatchCollection mc = rExp.Matches(strAccounts);
			foreach(Match m in mc)
			{
				if(m.Groups[1].Value.Length != 0)
				{
					// Plain string equality on the whole RSAKeyValue element, so any difference in
					// whitespace or element order means no match. If several accounts match, the
					// last one's base path wins.
					if(strClientPublicKey == m.Groups[1].Value)
					{
						bFound = true;
						Session["strClientPublicKey"] = strParts[2];
						Session["bAdministration"] = false;
						bAdministration = false;
						// This is the base path text as stored in the file. It is sent back in the
						// handshake reply and replaced by the client's plain path in Authenticate.
						Session["strBasePath"] = m.Groups[2].Value;
						Session["strBasePathHash"] = m.Groups[3].Value;
					}
				}
			}

			// check administration key
			if(bFound == false)
			{
				// The administration key is consulted only when no account matched.
				Regex rAdministration = new Regex(@"<CryptosAdministration>(.*?)</CryptosAdministration>", RegexOptions.Multiline);
				Match mAdministration = rAdministration.Match(strAccounts);
				if(mAdministration != null && mAdministration.Groups.Count == 2)
				{
					// if there's no administration key, replace it with this client's public key
					if(mAdministration.Groups[1].Value.Trim().Length == 0)
					{
						bFound = true;
						Session["strClientPublicKey"] = strParts[2];
						Session["bAdministration"] = true;
						bAdministration = true;
						Session["strBasePath"] = "";
						Session["strBasePathHash"] = "";

						// Set here as well as at the end, so the reply goes out encrypted with RSA
						// whatever follows.
						enumResponseEncryption = EncryptionMethod.RSA;
						// Replaces the whole matched tag text, empty content included, with a tag
						// holding this client's key.
						strAccounts = strAccounts.Replace(mAdministration.Groups[0].Value, "<CryptosAdministration>" + strClientPublicKey + "</CryptosAdministration>");
						System.IO.StreamWriter sw = new System.IO.StreamWriter(strAccountsPath, false);
						if(sw == null) throw new Exception("Couldn't write accounts file.");
						sw.Write(strAccounts);
						sw.Close();
					}
					// compare the client's key to the one in the accounts file
					else
					{
						if(strClientPublicKey == mAdministration.Groups[1].Value)
						{
							bFound = true;
							Session["strClientPublicKey"] = strParts[2];
							Session["bAdministration"] = true;
							bAdministration = true;
							Session["strBasePath"] = "";
							Session["strBasePathHash"] = "";
						}
					}
				}
			}

			// Reached when the key matched neither an account nor the administration tag.
			if(bFound == false)
				throw new Exception("No matching user account.");
		
			// Long timeouts keep the session, and with it the keys and token state, alive between
			// widely spaced calls.
			Session.Timeout = 525600;			// one year in minutes
			Server.ScriptTimeout = 31236000;	// about one year in seconds

			// and set the state
			Session["bAuthenticated"] = false;
			// A new Rijndael password each Begin; ReadFile replies are encrypted with it.
			string rijn = Encryption.Rijn_CreatePassword();
			Session["strRijndael"] = rijn;
			byte [] challengeBytes = new byte[4];
			using(RandomNumberGenerator rng = RandomNumberGenerator.Create())
				rng.GetBytes(challengeBytes);
			// Masking with int.MaxValue clears the sign bit, so the challenge is non-negative; raw
			// bytes that read as -1 become 2147483647.
			int challenge = BitConverter.ToInt32(challengeBytes, 0) & int.MaxValue;
			// Resets the token counter, so the first message after Begin needs a token of at least
			// 1.
			Session["iLastToken"] = 0;
			Session["strChallenge"] = challenge.ToString();

			// Fields: "OK", the administrator flag as "True" or "False", server public key,
			// Rijndael password, challenge, and for accounts only the stored base path.
			strResponse = "OK`" + bAdministration + "`" + pub + "`" + rijn + "`" + challenge + (bAdministration == true ? "" : "`" + Session["strBasePath"]);
			enumResponseEncryption = EncryptionMethod.RSA;
		}

		/// <summary>
		/// Checks that the client echoes the session challenge. For an account with a base path, it
		/// also requires the plain base path, compares its MD5 hash with the stored hash, and
		/// replaces the session base path with that plain text.
		/// </summary>
		private void Cryptos_Authenticate(string [] strParts, out string strResponse, ref EncryptionMethod enumResponseEncryption)
		{
			// Authenticate`[challenge]`[relative path]
			// ==> OK
			// <== Error`[token]

			strResponse = "";
			// Set before any check, so failures are also RSA-encrypted.
			enumResponseEncryption = EncryptionMethod.RSA;

			bool bAdministration = (bool)Session["bAdministration"];

			if(bAdministration == true)
			{
				// Counts include the token and the command: an administrator sends
				// "7`Authenticate`123", an account sends "7`Authenticate`123`C:\data".
				if(strParts.Length != 3)
					throw new Exception("Incorrect syntax - please use: Authenticate`challenge");
			}
			else
			{
				if(strParts.Length != 4)
					throw new Exception("Incorrect syntax - please use: Authenticate`challenge`[decrypted path]");
			}
			
			// Compared as text with the decimal challenge stored by Begin.
			if(strParts[2] != (string)Session["strChallenge"])
			{
				Session["bAuthenticated"] = false;
				// bAuthenticated stays false, but the token is already used, so a retry needs a
				// higher token.
				throw new Exception("Authentication failed.`" + new Random().Next());
			}
			else
			{
				if(bAdministration == false)
				{
					// validate base path
					string strBasePath = (string)Session["strBasePath"];
					string strBasePathHash = (string)Session["strBasePathHash"];
					// An account with an empty stored base path skips the hash check and keeps the
					// empty base path.
					if(strBasePath.Length > 0)
					{
						// Trimmed before hashing, as CreateAccount and EditAccount trim the path
						// before storing its hash, so surrounding spaces or the padding do not
						// change the result.
						if(Encryption.MD5_ComputeHashcodeFromString(strParts[3].Trim()) != strBasePathHash)
						{
							Session["bAuthenticated"] = false;
							throw new Exception("Couldn't verify base path.`" + new Random().Next());
						}

						// From here on, GetBasePath resolves every file command against this plain
						// path.
						Session["strBasePath"] = strParts[3].Trim();
					}
				}

				Session["bAuthenticated"] = true;
				strResponse = "OK`" + new Random().Next();
			}
		}

		/// <summary>
		/// Ends the session after one more syntax check; the reply is still encrypted and signed
		/// because Operation already holds the keys in locals.
		/// </summary>
		private void Cryptos_Disconnect(string [] strParts, out string strResponse, ref EncryptionMethod enumResponseEncryption)
		{
			// Disconnect
			// ==> OK
			// <== Error`[token]

			strResponse = "";
			enumResponseEncryption = EncryptionMethod.RSA;

			if(strParts.Length != 2)
				throw new Exception("Incorrect syntax - please use: Disconnect");

			// Session.Abandon takes effect at the end of the request, so the next call needs a new
			// Begin.
			Session.Abandon();

			strResponse = "OK`" + new Random().Next();
		}

		/// <summary>
		/// Returns one 64 KB block of a file as base64, with the total block count, and encrypts
		/// the successful reply with the session's Rijndael password.
		/// </summary>
		private void Cryptos_ReadFile(string [] strParts, out string strResponse, ref EncryptionMethod enumResponseEncryption)
		{
			// ReadFile`[filename]`64k block number
			// ==> OK`[token]`[total # 64k blocks]`[base64 encoded data]"
			// <== Error`[token]

			strResponse = "";
			enumResponseEncryption = EncryptionMethod.RSA;

			if(strParts.Length != 4)
				throw new Exception("Incorrect syntax - please use: ReadFile`[filename]`[64k block number]");

			string strPath = GetBasePath((string)Session["strBasePath"], strParts[2]);
			if(System.IO.File.Exists(strPath) == false)
				throw new Exception("File does not exist.`" + new Random().Next());

			// The block count in the reply is ((length - 1) / 65536) + 1 with integer division:
			// 65536 bytes gives 1, 65537 gives 2, and 0 gives 1.
			System.IO.FileInfo fi = new System.IO.FileInfo(strPath);
			// The block number is parsed as a double and scaled, so "2" gives offset 131072 and
			// "0.5" gives 32768; the cast truncates any fraction of a byte.
			long lOffset = (long)(65536 * double.Parse(strParts[3]));
			// An offset equal to the length is allowed and returns zero bytes. For a 100000-byte
			// file, block 1 reads 34464 bytes and block 2 (131072) fails.
			if(fi.Length < lOffset)
				throw new Exception("File is not long enough to read segment " + strParts[3] + ".`" + new Random().Next());

			// At most 65536 bytes, fewer for the last block.
			int iBytesToRead = (int)System.Math.Min(fi.Length - lOffset, 65536);

			System.IO.FileStream fs = System.IO.File.OpenRead(strPath);
			byte [] bytes = new byte[iBytesToRead];
			try
			{
				fs.Seek(lOffset, System.IO.SeekOrigin.Begin);
				fs.Read(bytes, 0, iBytesToRead);
			}
			finally
			{
				fs.Close();
			}

			// the count of 64k blocks, at least one, so that an empty file is read as one empty block
			strResponse = "OK`" + new Random().Next() + "`" + (((fi.Length - 1) / 65536) + 1) + "`" + System.Convert.ToBase64String(bytes);
			// Only a successful read switches to Rijndael; errors thrown above stay RSA-encrypted.
			enumResponseEncryption = EncryptionMethod.Rinjdael;
		}

		/// <summary>
		/// Writes base64 data to a file under the base path, replacing the file unless the append
		/// field is exactly "y".
		/// </summary>
		private void Cryptos_WriteFile(string [] strParts, out string strResponse, ref EncryptionMethod enumResponseEncryption)
		{
			// WriteFile`[filename]`[append]`[base64 encoded data]
			// ==> OK`[token]
			// <== Error`[token]

			strResponse = "";
			enumResponseEncryption = EncryptionMethod.RSA;

			if(strParts.Length != 5)
				throw new Exception("Incorrect syntax - please use: WriteFile`[filename]`[append]`[contents]");

			bool bAppend = strParts[3] == "y" ? true : false;
			// The resolved full path replaces the relative name in strParts for the rest of the
			// method.
			strParts[2] = GetBasePath((string)Session["strBasePath"], strParts[2]);
			// Invalid base64 throws here, before the file is touched.
			byte [] bytes = System.Convert.FromBase64String(strParts[4]);

			// When not appending, an existing file is deleted first and the call fails if it is
			// still there.
			if(false == bAppend && System.IO.File.Exists(strParts[2]) == true)
			{
				System.IO.File.Delete(strParts[2]);
				if(System.IO.File.Exists(strParts[2]) == true)
					throw new Exception("File already exists and couldn't be erased.`" + new Random().Next());
			}
			// Append mode also creates a missing file, so "y" works for new files too.
			System.IO.FileStream fs = System.IO.File.Open(strParts[2], (bAppend == false ? System.IO.FileMode.Create : System.IO.FileMode.Append));
			fs.Write(bytes, 0, bytes.Length);
			fs.Close();

			if(System.IO.File.Exists(strParts[2]) == false)
				throw new Exception("Couldn't create file.`" + new Random().Next());

			strResponse = "OK`" + new Random().Next();
		}

		/// <summary>
		/// Moves a file within the base path, replacing any existing destination file.
		/// </summary>
		private void Cryptos_MoveFile(string [] strParts, out string strResponse, ref EncryptionMethod enumResponseEncryption)
		{
			// MoveFile`[source filename]`[destination filename]
			// ==> OK`[token]
			// <== Error`[token]

			strResponse = "";
			enumResponseEncryption = EncryptionMethod.RSA;

			if(strParts.Length != 4)
				throw new Exception("Incorrect syntax - please use: MoveFile`[source filename]`[destination filename]");

			strParts[2] = GetBasePath((string)Session["strBasePath"], strParts[2]);
			strParts[3] = GetBasePath((string)Session["strBasePath"], strParts[3]);

			if(System.IO.File.Exists(strParts[2]) == false)
				throw new Exception("Source file does not exist.`" + new Random().Next());

			// The destination is deleted first because File.Move throws when the destination
			// exists.
			if(System.IO.File.Exists(strParts[3]) == true)
				System.IO.File.Delete(strParts[3]);

			if(System.IO.File.Exists(strParts[3]) == true)
				throw new Exception("Destination file exists and couldn't be deleted.`" + new Random().Next());

			// File.Move also throws when the source is missing or the destination folder does not
			// exist; Operation turns that into an error reply.
			System.IO.File.Move(strParts[2], strParts[3]);

			if(System.IO.File.Exists(strParts[3]) == false)
				throw new Exception("Couldn't move file.`" + new Random().Next());

			strResponse = "OK`" + new Random().Next();
		}

		/// <summary>
		/// Copies a file within the base path, replacing any existing destination file; the source
		/// is kept.
		/// </summary>
		private void Cryptos_CopyFile(string [] strParts, out string strResponse, ref EncryptionMethod enumResponseEncryption)
		{
			// CopyFile`[source filename]`[destination filename]
			// ==> OK`[token]
			// <== Error`[token]

			strResponse = "";
			enumResponseEncryption = EncryptionMethod.RSA;

			if(strParts.Length != 4)
				throw new Exception("Incorrect syntax - please use: CopyFile`[old filename]`[new filename].");

			strParts[2] = GetBasePath((string)Session["strBasePath"], strParts[2]);
			strParts[3] = GetBasePath((string)Session["strBasePath"], strParts[3]);

			if(System.IO.File.Exists(strParts[2]) == false)
				throw new Exception("Source file does not exist.`" + new Random().Next());

			// File.Copy without the overwrite flag throws when the destination exists, hence the
			// delete first.
			if(System.IO.File.Exists(strParts[3]) == true)
				System.IO.File.Delete(strParts[3]);
			
			if(System.IO.File.Exists(strParts[3]) == true)
				throw new Exception("Destination file exists and couldn't be overwritten.`" + new Random().Next());

			System.IO.File.Copy(strParts[2], strParts[3]);

			if(System.IO.File.Exists(strParts[3]) == false)
				throw new Exception("Couldn't move file.`" + new Random().Next());

			strResponse = "OK`" + new Random().Next();
		}

		/// <summary>
		/// Deletes one file under the base path and checks that it is gone.
		/// </summary>
		private void Cryptos_DeleteFile(string [] strParts, out string strResponse, ref EncryptionMethod enumResponseEncryption)
		{
			// DeleteFile`[filename]
			// ==> OK`[token]
			// <== Error`[token]

			strResponse = "";
			enumResponseEncryption = EncryptionMethod.RSA;

			if(strParts.Length != 3)
				throw new Exception("Incorrect syntax - please use: DeleteFile`[filename]");

			strParts[2] = GetBasePath((string)Session["strBasePath"], strParts[2]);

			if(System.IO.File.Exists(strParts[2]) == false)
				throw new Exception("File does not exist.`" + new Random().Next());

			System.IO.File.Delete(strParts[2]);

			if(System.IO.File.Exists(strParts[2]) == true)
				throw new Exception("Couldn't delete file.`" + new Random().Next());

			strResponse = "OK`" + new Random().Next();
		}

		/// <summary>
		/// Creates a directory under the base path, failing if it already exists.
		/// </summary>
		private void Cryptos_CreateDirectory(string [] strParts, out string strResponse, ref EncryptionMethod enumResponseEncryption)
		{
			// CreateDirectory`[name]
			// ==> OK`[token]
			// <== Error`[token]

			strResponse = "";
			enumResponseEncryption = EncryptionMethod.RSA;

			if(strParts.Length != 3)
				throw new Exception("Incorrect syntax - please use: CreateDirectory`[name]");

			strParts[2] = GetBasePath((string)Session["strBasePath"], strParts[2]);

			if(System.IO.Directory.Exists(strParts[2]) == true)
				throw new Exception("Directory already exists.`" + new Random().Next());

			// CreateDirectory also creates any missing parent directories on the way.
			System.IO.Directory.CreateDirectory(strParts[2]);

			if(System.IO.Directory.Exists(strParts[2]) == false)
				throw new Exception("Couldn't create directory.`" + new Random().Next());

			strResponse = "OK`" + new Random().Next();
		}

		/// <summary>
		/// Lists the subdirectories and files of a directory under the base path, as names relative
		/// to that directory.
		/// </summary>
		private void Cryptos_ReadDirectory(string [] strParts, out string strResponse, ref EncryptionMethod enumResponseEncryption)
		{
			// ReadDirectory`[name]
			// ==> OK`[token]`[directory]`[directory]|[directory]|[directory]`[file]|[file]|[file]
			// <== Error`[token]

			strResponse = "";
			enumResponseEncryption = EncryptionMethod.RSA;

			if(strParts.Length != 3)
				throw new Exception("Incorrect syntax - please use: ReadDirectory`[name]");

			string strPath = GetBasePath((string)Session["strBasePath"], strParts[2]);
			if(System.IO.Directory.Exists(strPath) == false)
				throw new Exception("Directory does not exist.`" + new Random().Next());

			// Reply layout: OK, token, subdirectories joined by '|', then files joined by '|'; an
			// empty directory leaves both fields empty.
			strResponse = "OK`" + new Random().Next() + "`";
			
			string [] strDirs = System.IO.Directory.GetDirectories(strPath);
			// The resolved path is cut from the front of each entry. With "C:\base\docs" as the
			// path, "C:\base\docs\a" becomes "\a"; when the path ends in a separator, as for an
			// empty name, the entry becomes "a".
			for(int i=0;i<strDirs.Length;i++)
				strResponse += (i==0?"":"|") + strDirs[i].Substring(strPath.Length);

			strResponse += "`";

			string [] strFiles = System.IO.Directory.GetFiles(strPath);
			for(int i=0;i<strFiles.Length;i++)
				strResponse += (i==0?"":"|") + strFiles[i].Substring(strPath.Length);
		}

		/// <summary>
		/// Renames or moves a directory within the base path; unlike MoveFile, an existing
		/// destination is an error, not replaced.
		/// </summary>
		private void Cryptos_MoveDirectory(string [] strParts, out string strResponse, ref EncryptionMethod enumResponseEncryption)
		{
			// MoveDirectory`[old name]`[new name]
			// ==> OK`[token]
			// <== Error`[token]

			strResponse = "";
			enumResponseEncryption = EncryptionMethod.RSA;

			if(strParts.Length != 4)
				throw new Exception("Incorrect syntax - please use: MoveDirectory`[old name]`[new name]");

			strParts[2] = GetBasePath((string)Session["strBasePath"], strParts[2]);
			strParts[3] = GetBasePath((string)Session["strBasePath"], strParts[3]);

			if(System.IO.Directory.Exists(strParts[2]) == false)
				throw new Exception("Source directory does not exist.`" + new Random().Next());

			// The destination is never removed here, so existing directories cannot be
			// overwritten.
			if(System.IO.Directory.Exists(strParts[3]) == true)
				throw new Exception("Destination directory already exists.`" + new Random().Next());

			System.IO.Directory.Move(strParts[2], strParts[3]);

			if(System.IO.Directory.Exists(strParts[3]) == false)
				throw new Exception("Couldn't move directory.`" + new Random().Next());

			strResponse = "OK`" + new Random().Next();
		}

		/// <summary>
		/// Deletes a directory under the base path and checks that it is gone.
		/// </summary>
		private void Cryptos_DeleteDirectory(string [] strParts, out string strResponse, ref EncryptionMethod enumResponseEncryption)
		{
			// DeleteDirectory`[name]
			// ==> OK
			// <== Error

			strResponse = "";
			enumResponseEncryption = EncryptionMethod.RSA;

			if(strParts.Length != 3)
				throw new Exception("Incorrect syntax - please use: DeleteDirectory`[name]");

			strParts[2] = GetBasePath((string)Session["strBasePath"], strParts[2]);

			if(System.IO.Directory.Exists(strParts[2]) == false)
				throw new Exception("Directory does not exist.`" + new Random().Next());

			// Without the recursive flag, Directory.Delete throws for a non-empty directory, so
			// only empty directories can be removed.
			System.IO.Directory.Delete(strParts[2]);

			if(System.IO.Directory.Exists(strParts[2]) == true)
				throw new Exception("Couldn't delete directory.`" + new Random().Next());

			strResponse = "OK`" + new Random().Next();
		}

		/// <summary>
		/// Replaces the administration key in the accounts file and in the session, so later
		/// messages must be signed with the new key.
		/// </summary>
		private void Cryptos_Administration_SetKey(string [] strParts, out string strResponse, ref EncryptionMethod enumResponseEncryption)
		{
			// SetKey`[new key]

			strResponse = "";
			enumResponseEncryption = EncryptionMethod.RSA;

			if(strParts.Length != 3)
				throw new Exception("Invalid syntax - please use: SetKey`[new public key]");
			// The new key is checked before the accounts file is touched.
			if(Encryption.RSA_VerifyKey(strParts[2]) == false)
				throw new Exception("The administrator key is invalid.`" + new Random().Next());

			string strAccountsPath = Server.MapPath(".") + "\\Cryptos Accounts.xml";
			if(System.IO.File.Exists(strAccountsPath) == false)
				throw new Exception("Couldn't find accounts file.`" + new Random().Next());

			System.IO.StreamReader sr = new System.IO.StreamReader(strAccountsPath);
			string strAccounts = sr.ReadToEnd().Replace("\r", "").Replace("\n", "");
			sr.Close();

			// look for the administration tag
			Regex administrationRegex = new Regex(@"<CryptosAdministration>(.*?)</CryptosAdministration>", RegexOptions.Multiline);
			Match administrationMatch = administrationRegex.Match(strAccounts);
			if(administrationMatch == null || administrationMatch.Groups.Count < 2)
				throw new Exception("The administrative function has been disabled.`" + new Random().Next());

			// Replaces the whole matched tag text, whatever key it held, with a tag holding the
			// new key.
			strAccounts = strAccounts.Replace(administrationMatch.Groups[0].Value, "<CryptosAdministration>" + strParts[2] + "</CryptosAdministration>");

			System.IO.StreamWriter sw = new System.IO.StreamWriter(strAccountsPath, false);
			if(sw == null)
				throw new Exception("Couldn't write to accounts file.`" + new Random().Next());

			sw.Write(strAccounts);
			sw.Close();

			// Random seeded from the clock, like the other administration replies.
			strResponse = "OK`" + new Random((int)DateTime.Now.Ticks).Next();
			// Operation already read the old key into a local, so this reply is still encrypted
			// with the old key; only the next message is verified against the new one.
			Session["strClientPublicKey"] = strParts[2];
		}

		/// <summary>
		/// Lists every account as name and key pairs read from the accounts file; base paths and
		/// hashes are not returned.
		/// </summary>
		private void Cryptos_Administration_ReadAccounts(string [] strParts, out string strResponse, ref EncryptionMethod enumResponseEncryption)
		{
			// ReadAccounts
			// ==> OK`[token]`[account name]`[account rsa key]
			// <== Error`[token]

			strResponse = "";
			enumResponseEncryption = EncryptionMethod.RSA;

			if(strParts.Length != 2)
				throw new Exception("Invalid syntax - please use: ReadAccounts");

			string strAccountsPath = Server.MapPath(".") + "\\Cryptos Accounts.xml";
			if(System.IO.File.Exists(strAccountsPath) == false)
				throw new Exception("Couldn't find accounts file.`" + new Random().Next());

			System.IO.StreamReader sr = new System.IO.StreamReader(strAccountsPath);
			string strAccounts = sr.ReadToEnd().Replace("\r", "").Replace("\n", "");
			sr.Close();

			// Each account adds two fields, so the reply has 2 + 2 × accounts fields.
			strResponse = "OK`" + new Random((int)DateTime.Now.Ticks).Next();
			
			Regex accountRegex = new Regex(@"<CryptosAccount>.*?<Name>(.*?)</Name>.*?(<RSAKeyValue>.*?</RSAKeyValue>).*?</CryptosAccount>", RegexOptions.Multiline);
			MatchCollection accountMatches = accountRegex.Matches(strAccounts);
			// A block the pattern cannot match, such as one without a Name element, is left out of
			// the list.
			foreach(Match m in accountMatches)
				strResponse += "`" + m.Groups[1].Value + "`" + m.Groups[2].Value;
		}

		/// <summary>
		/// Adds an account block before the closing Cryptos tag, storing the name, key, encrypted
		/// base path and its hash.
		/// </summary>
		private void Cryptos_Administration_CreateAccount(string [] strParts, out string strResponse, ref EncryptionMethod enumResponseEncryption)
		{
			// CreateAccount`[Name]`[RSA public key]`[base path]
			// ==> OK
			// <== Error`[token]

			strResponse = "";
			enumResponseEncryption = EncryptionMethod.RSA;

			if(strParts.Length != 5)
				throw new Exception("Invalid syntax - please use: CreateAccount`[Name]`[RSA public key]`[base path]");
			// The key is checked before the accounts file is read.
			if(Encryption.RSA_VerifyKey(strParts[3]) == false)
				throw new Exception("The public key is invalid.`" + new Random().Next());

			string strAccountsPath = Server.MapPath(".") + "\\Cryptos Accounts.xml";
			if(System.IO.File.Exists(strAccountsPath) == false)
				throw new Exception("Couldn't find accounts file.`" + new Random().Next());

			System.IO.StreamReader sr = new System.IO.StreamReader(strAccountsPath);
			string strAccounts = sr.ReadToEnd().Replace("\r", "").Replace("\n", "");
			sr.Close();

			// check if account exists already
			Regex accountRegex = new Regex(@"<CryptosAccount>.*?<Name>(.*?)</Name>.*?(<RSAKeyValue>.*?</RSAKeyValue>).*?</CryptosAccount>");
			MatchCollection accountMatches = accountRegex.Matches(strAccounts);
			bool bExists = false;
			// An account counts as existing only when both name and key match, so a second account
			// with the same name and another key is allowed.
			foreach(Match m in accountMatches)
			{
				if(m.Groups[1].Value == strParts[2] && m.Groups[2].Value == strParts[3])
					bExists = true;
			}
			if(bExists == true)
				throw new Exception("This account already exists.`" + new Random().Next());

			// add account
			string strEncryptedPath = Encryption.RSA_EncryptString(strParts[4].Trim().PadRight(255, ' '), strParts[3]);
			// Hash of the trimmed, unpadded path; Authenticate trims the client's path before
			// comparing, so the padding does not matter.
			string strHashedPath = Encryption.MD5_ComputeHashcodeFromString(strParts[4].Trim());
			// The key text is inserted as given, and Begin later compares it with the Begin key by
			// exact string equality. string.Replace changes every "</Cryptos>" occurrence.
			strAccounts = strAccounts.Replace("</Cryptos>", "<CryptosAccount><Name>" + strParts[2] + "</Name>" + strParts[3] + "<BasePath>" + strEncryptedPath + "</BasePath>" + "<BasePathHash>" + strHashedPath + "</BasePathHash></CryptosAccount></Cryptos>");
			System.IO.StreamWriter sw = new System.IO.StreamWriter(strAccountsPath, false);
			if(sw == null)
				throw new Exception("Couldn't write to accounts file.`" + new Random().Next());
			sw.Write(strAccounts);
			sw.Close();

			strResponse = "OK`" + new Random((int)DateTime.Now.Ticks).Next();
		}

		/// <summary>
		/// Changes the name, key and base path of the account matched by old name and old key, then
		/// rewrites the accounts file.
		/// </summary>
		private void Cryptos_Administration_EditAccount(string [] strParts, out string strResponse, ref EncryptionMethod enumResponseEncryption)
		{
			// EditAccount`[old name]`[old public key]`[new name]`[new public key]
			// ==> OK
			// <== Error`[token]

			strResponse = "";
			enumResponseEncryption = EncryptionMethod.RSA;

			// Seven fields: token, command, old name, old key, new name, new key and new base
			// path.
			if(strParts.Length != 7)
				throw new Exception("Invalid syntax - please use: EditAccount`[old name]`[old public key]`[new name]`[new public key]`[new base path]");

			string strAccountsPath = Server.MapPath(".") + "\\Cryptos Accounts.xml";
			if(System.IO.File.Exists(strAccountsPath) == false)
				throw new Exception("Couldn't find accounts file.`" + new Random().Next());
			if(Encryption.RSA_VerifyKey(strParts[5]) == false)
				throw new Exception("The new public key is invalid.`" + new Random().Next());

			System.IO.StreamReader sr = new System.IO.StreamReader(strAccountsPath);
			string strAccounts = sr.ReadToEnd().Replace("\r", "").Replace("\n", "");
			sr.Close();

			// try and find the account to change
			Regex accountRegex = new Regex(@"<CryptosAccount>.*?<Name>(.*?)</Name>.*?(<RSAKeyValue>.*?</RSAKeyValue>).*?<BasePath>(.*?)</BasePath>.*?<BasePathHash>(.*?)</BasePathHash>.*?</CryptosAccount>");
			MatchCollection accountMatches = accountRegex.Matches(strAccounts);
			bool bExists = false;
			foreach(Match m in accountMatches)
			{
				// Both old name and old key must match; every matching block is changed.
				if(m.Groups[1].Value == strParts[2] && m.Groups[2].Value == strParts[3])
				{
					string strNewEncryptedPath = Encryption.RSA_EncryptString(strParts[6].Trim().PadRight(255, ' '), strParts[5]);
					string strNewHashedPath = Encryption.MD5_ComputeHashcodeFromString(strParts[6].Trim());
					// Edits only the matched block's text, replacing name, key, encrypted path and
					// hash in turn, then swaps that block into the whole file text.
					strAccounts = strAccounts.Replace(m.Groups[0].Value, m.Groups[0].Value.Replace("<Name>" + m.Groups[1].Value + "</Name>", "<Name>" + strParts[4] + "</Name>").Replace(m.Groups[2].Value, strParts[5]).Replace("<BasePath>" + m.Groups[3].Value + "</BasePath>", "<BasePath>" + strNewEncryptedPath + "</BasePath>").Replace("<BasePathHash>" + m.Groups[4].Value + "</BasePathHash>", "<BasePathHash>" + strNewHashedPath + "</BasePathHash>"));
					bExists = true;
				}
			}
			if(bExists == false)
				throw new Exception("This account does not exist.`" + new Random().Next());

			System.IO.StreamWriter sw = new System.IO.StreamWriter(strAccountsPath, false);
			if(sw == null)
				throw new Exception("Couldn't write to accounts file.`" + new Random().Next());
			sw.Write(strAccounts);
			sw.Close();

			strResponse = "OK`" + new Random((int)DateTime.Now.Ticks).Next();
		}

		/// <summary>
		/// Removes the account blocks matching both name and key, then rewrites the accounts file.
		/// </summary>
		private void Cryptos_Administration_DeleteAccount(string [] strParts, out string strResponse, ref EncryptionMethod enumResponseEncryption)
		{
			// DeleteAccount`[account name]`[RSA public key]
			// ==> OK
			// <== Error`[token]

			strResponse = "";
			enumResponseEncryption = EncryptionMethod.RSA;

			if(strParts.Length != 4)
				throw new Exception("Invalid syntax - please use: DeleteAccount`[account name]`[RSA public key]");

			string strAccountsPath = Server.MapPath(".") + "\\Cryptos Accounts.xml";

			if(System.IO.File.Exists(strAccountsPath) == false)
				throw new Exception("Couldn't find accounts file.`" + new Random().Next());

			System.IO.StreamReader sr = new System.IO.StreamReader(strAccountsPath);
			string strAccounts = sr.ReadToEnd().Replace("\r", "").Replace("\n", "");
			sr.Close();

			// try and find the account to change
			Regex accountRegex = new Regex(@"<CryptosAccount>.*?<Name>(.*?)</Name>.*?(<RSAKeyValue>.*?</RSAKeyValue>).*?<BasePath>(.*?)</BasePath>.*?</CryptosAccount>");
			MatchCollection accountMatches = accountRegex.Matches(strAccounts);
			bool bExists = false;
			foreach(Match m in accountMatches)
			{
				// Only blocks with a BasePath element can match here; every matching block is
				// removed.
				if(m.Groups[1].Value == strParts[2] && m.Groups[2].Value == strParts[3])
				{
					// Removing the exact matched text leaves the rest of the file text unchanged.
					strAccounts = strAccounts.Replace(m.Groups[0].Value, "");
					bExists = true;
				}
			}
			if(bExists == false)
				throw new Exception("This account doesn't exist.`" + new Random().Next());

			System.IO.StreamWriter sw = new System.IO.StreamWriter(strAccountsPath, false);
			if(sw == null)
				throw new Exception("Couldn't write to accounts file.`" + new Random().Next());
			sw.Write(strAccounts);
			sw.Close();

			strResponse = "OK`" + new Random((int)DateTime.Now.Ticks).Next();
		}

		/// <summary>
		/// Turns a client path into a full path under the session base path. The base path is
		/// resolved against the site root, then the current drive root, then the service folder;
		/// the first attempt that does not throw wins. Paths that climb out of the base are grafted
		/// back onto it.
		/// </summary>
		private string GetBasePath(string strBasePath, string strRelativePath)
		{
			// get the base path
			string strPath = "";
			
			try 
			{
				// A separator is appended so the result ends with one. An absolute base such as
				// "C:\data" makes Path.Combine ignore its first argument and gives "C:\data\".
				strPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(Server.MapPath("/"), strBasePath + System.IO.Path.DirectorySeparatorChar));
			} 
			catch
			{
			}

			// Each fallback runs only when every earlier attempt threw and left strPath empty.
			if(strPath == "")
			{
				try 
				{
					strPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetFullPath("\\"), strBasePath + System.IO.Path.DirectorySeparatorChar));
				} 
				catch
				{
				}
			}

			if(strPath == "")
			{
				try 
				{
					strPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(Server.MapPath("."), strBasePath + System.IO.Path.DirectorySeparatorChar));
				} 
				catch
				{
				}
			}

			// Both slash kinds become the platform separator so the prefix comparison below works
			// character by character.
			strPath = strPath.Trim();
			strPath = strPath.Replace("\\", System.IO.Path.DirectorySeparatorChar.ToString());
			strPath = strPath.Replace("/", System.IO.Path.DirectorySeparatorChar.ToString());

			strRelativePath = strRelativePath.Trim().Replace("\\", System.IO.Path.DirectorySeparatorChar.ToString());
			strRelativePath = strRelativePath.Replace("/", System.IO.Path.DirectorySeparatorChar.ToString());
			// Leading separators are stripped so Path.Combine treats the client path as relative:
			// "/docs/a.txt" becomes "docs\a.txt".
			while(strRelativePath.StartsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
				strRelativePath = strRelativePath.Substring(1);

			// GetFullPath resolves "." and ".." segments, so the result can leave the base.
			string strInput = System.IO.Path.GetFullPath(System.IO.Path.Combine(strPath, strRelativePath));
			
			// replace base path if there's an overlow (e.g. basePath = "/" and shortBasePath = c:\windows)
			if(strInput.StartsWith(strPath) == false)
			{
				// Finds the first character where the resolved path leaves the base and attaches
				// the rest to the base. With base "C:\base\" and "..\other\f", the path
				// "C:\other\f" differs at index 3, giving "C:\base\other\f".
				for(int i=0;i<strPath.Length;i++)
				{
					// A resolved path that is a shorter prefix of the base, such as "C:\" from
					// "..", is replaced by the base itself.
					if(strInput.Length <= i)
					{
						strInput = strPath;
						break;
					}

					if(strInput[i] != strPath[i])
					{
						strInput = strPath + strInput.Substring(i);
						break;
					}
				}
			}

			return strInput;
		}
			
		/// <summary>
		/// Returns an empty string only for exactly "1.0"; any other text, such as "1.0.1", gets a
		/// refusal message that Begin puts in its error.
		/// </summary>
		internal string ValidateClientVersionCompatibility(string strClientVersionNumber)
		{
			if(strClientVersionNumber == "1.0")
				return "";
			return "This installation of Cryptos is version 1.0. Please choose a compatible client.";
		}
	}
}
