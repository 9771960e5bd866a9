using System;
using System.IO;
using System.Text;
using System.Collections;
using CryptosNS;
using System.Security.Cryptography;

namespace CryptosProxyNS
{
    /// <summary>
    /// This class provides an API for sending authenticated
    /// encrypted messages to the Cryptos server.
    /// </summary>
    public class CryptosProxy
    {
        // Class state ============================================
        public bool bConnected = false;
        public bool bAuthenticated = false;
        public bool bAdministration = false;
        public string strClientVersion = "1.0";

        // Connection data ========================================
        private int iToken;
        private string strPublicKey = "";     // Public key of the client
        private string strPrivateKey = "";    // Private key of the client
        private string strServerPublicKey = "";    // Public key of the server
        private string strRijndael = "";           // Rijndael key received from the server
        private string strBasePath = "";           // Base path received from the server
        private string strChallenge = "";          // Challenge string received from the server

        // Web Service lower-level connection object ===================
        Cryptos cryptos;

        /// <summary>
        /// Initializes a new instance of the CryptosProxy class.
        /// </summary>
        /// <param name="strPrivateKey"></param>
        public CryptosProxy( string strPrivateKey )
        {
            this.strPrivateKey = strPrivateKey;
            strPublicKey = Encryption.RSA_ExtractPublicKeyFromPrivateKey( strPrivateKey );
            iToken = 0;
            strChallenge = "";
        }
   
        /// <summary>
        /// This function connects to the server.
        /// </summary>
        /// <param name="strURL">URL of the Cryptos server, or an empty string for default.</param>
        /// <returns>A message describing success or reason for failure.</returns>
        public string Connect( string strURL )
        {
            // Create a web service proxy
            cryptos = new Cryptos();
            cryptos.Timeout = 24 * 60 * 60 * 1000;  // 24 hours.  We don't want the Web Service
                                                    // to block while a user attempts a very large
                                                    // upload or download.


            strURL = strURL.Trim();
            if ( strURL.EndsWith( "/" ) )
            {
                strURL += "Cryptos.asmx";
            }
            else if ( strURL.Length > 0 && !strURL.EndsWith( "/Cryptos.asmx" ) )
            {
                strURL += "/Cryptos.asmx";
            }
            
            if (strURL.Length > 0)
                cryptos.Url = strURL;    // Use this URL

            // Prepare a cookie container
            cryptos.CookieContainer = new System.Net.CookieContainer();

            // Send a special operation signed with the private key
            string strMessage = "Begin" + '`' + strClientVersion + '`' + strPublicKey;
            string strSignature = Encryption.RSA_SignString( strMessage, strPrivateKey );
            
                
            // Send to the server
            string strResponse;
            string strResponseSignature;
            EncryptionMethod enumEncryption = EncryptionMethod.None;
            EncryptionMethod enumResponseEncryption;
            bool bSuccess;
            try
            {
                bSuccess = cryptos.Operation( strMessage, strSignature, enumEncryption, out strResponse, out strResponseSignature, out enumResponseEncryption );
            }
            catch ( System.Exception e)
            {
                return "Error: " + e.Message;
            }
            
            if ( !bSuccess )
            {
                bConnected = false;
                bAuthenticated = false;
                return "Error: Connection failed: " + strResponse;
            }

            // If the response was RSA-encrypted, decrypt it with the private key.
            try
            {
                if ( enumResponseEncryption == EncryptionMethod.RSA )
                {
                    strResponse = Encryption.RSA_DecryptString( strResponse, strPrivateKey );
                }
            }
            catch
            {
                return "Error: Server response was not properly encrypted.";
            }
            
            // Parse response into stateful client information
            iToken = 0;
            string[] strings = strResponse.Split( '`' );
            bAdministration = bool.Parse( strings[1] );
            strServerPublicKey = strings[2];
            strRijndael = strings[3];
            strChallenge = strings[4];
            if ( !bAdministration )
            {
                strBasePath = strings[5];

                // If an account base path was passed in the challenge, decrypt it
                if ( strBasePath.Length > 0 )
                {
                    strBasePath = Encryption.RSA_DecryptString( strBasePath, strPrivateKey ).Trim();
                }
            }


            bAuthenticated = false;
            bConnected = true;

            return "Connected. Challenge = " + strChallenge + ".";
        }

        /// <summary>
        /// Authenticates the connected user using the private key.
        /// </summary>
        /// <returns>A message describing success or reason for failure.</returns>
        public string Authenticate()
        {
            if ( bConnected == false || bAuthenticated == true || strChallenge == "" )
            {
                return "Error: Not ready to authenticate.";
            }
           
            // Send an RSA-encrypted message to authenticate
            // Send a RSA-signed message
            string strMessage = "Authenticate" + '`' + strChallenge;
            if ( !bAdministration )
            {
                strMessage += '`' + strBasePath;
            }
            string strResponse;
            if (SendMessage(strMessage, EncryptionMethod.RSA, out strResponse) == false)
            {
                return strResponse;
            }
            
            bAuthenticated = true;
            return "Authenticated.";
        }
        
        /// <summary>
        /// This function disconnects.
        /// </summary>
        /// <returns>A message describing success or reason for failure.</returns>
        public string Disconnect()
        {
            if ( bConnected == false || bAuthenticated == false )
            {
                return "Error: Not connected.";
            }
            
            string strReply;
            if ( SendMessage( "Disconnect", EncryptionMethod.RSA, out strReply ) == false )
            {
                return strReply;   // Return error message
            }

            bConnected = false;
            bAuthenticated = false;
            bAdministration = false;
            return "Disconnected.";
        }

        #region Administration Functions

        public string Administration_SetKey(string strNewPrivateKey)
        {
            // Check for required permissions.
            if (bAdministration == false)
            {
                return "Error: Not logged in with administrative access.";
            }

            // Send key.
            string strMessage = "SetKey" + '`' + Encryption.RSA_ExtractPublicKeyFromPrivateKey( strNewPrivateKey );
            string strReply;
            if ( SendMessage( strMessage, EncryptionMethod.RSA, out strReply ) == false )
            {
                return strReply;    // Return received error message
            }
            strPrivateKey = strNewPrivateKey;
            strPublicKey = Encryption.RSA_ExtractPublicKeyFromPrivateKey( strPrivateKey );
            return "Changed administration key.";
        }

        public string Administration_ReadAccounts(out ArrayList accounts)
        {
            accounts = null;

            // Check for required permissions.
            if ( bAdministration == false )
            {
                return "Error: Not logged in with administrative access.";
            }

            if ( strPrivateKey.Length == 0 )
            {
                accounts = null;
                return "Error: Private key is not loaded.";
            }

            accounts = new ArrayList();

            // Send account read.
            string strMessage = "ReadAccounts";
            string strReply;
            if ( SendMessage( strMessage, EncryptionMethod.RSA, out strReply ) == false )
            {
                return strReply;    // Return received error message
            }

            // Parse each shortname/key pair
            string[] strings = strReply.Split( '`' );
            for ( int i = 1; i < strings.Length/2; i++ )
            {
                accounts.Add( new string[] { strings[i*2], strings[i*2+1] } );   // Add shortname and public key as strings
            }
         
            return "Accounts returned.";
        }

        public string Administration_CreateAccount(string strName, string strPublicKey, string strBasePath)
        {
            // Check for required permissions.
            if ( bAdministration == false )
            {
                return "Error: Not logged in with administrative access.";
            }

            if ( strPrivateKey.Length == 0 )
            {
                return "Error: Private key is not loaded.";
            }

            // Send account.
            string strMessage = "CreateAccount" + '`' + strName + '`' + strPublicKey + '`' + strBasePath;
            string strReply;
            if ( SendMessage( strMessage, EncryptionMethod.RSA, out strReply ) == false )
            {
                return strReply;    // Return received error message
            }

            return "Created account.";
        }

        public string Administration_EditAccount(string strOldName, string strOldPublicKey, string strNewName, string strNewPublicKey, string strNewBasePath)
        {
            // Check for required permissions.
            if ( bAdministration == false )
            {
                return "Error: Not logged in with administrative access.";
            }

            if ( strPrivateKey.Length == 0 )
            {
                return "Error: Private key is not loaded.";
            }

            // Send account changes.
            string strMessage = "EditAccount" + '`' + strOldName + '`' + strOldPublicKey + '`' + strNewName + '`' + strNewPublicKey + '`' + strNewBasePath;
            string strReply;
            if ( SendMessage( strMessage, EncryptionMethod.RSA, out strReply ) == false )
            {
                return strReply;    // Return received error message
            }

            return "Edited account.";
        }

        public string Administration_DeleteAccount(string strAccountName, string strPublicKey)
        {
            // Check for required permissions.
            if ( bAdministration == false )
            {
                return "Error: Not logged in with administrative access.";
            }

            if ( strPrivateKey.Length == 0 )
            {
                return "Error: Private key is not loaded.";
            }

            // Send account to delete.
            string strMessage = "DeleteAccount" + '`' + strAccountName + '`' + strPublicKey;
            string strReply;
            if ( SendMessage( strMessage, EncryptionMethod.RSA, out strReply ) == false )
            {
                return strReply;    // Return received error message
            }

            return "Deleted account.";
        }
        #endregion

        #region User Functions
         

        public string ReadFile(string strFilename, int iSegment, out int iTotalSegments, out byte[] bData )
        {
            iTotalSegments = -1;
            bData = null;

            // Check for required permissions.
            if (bAdministration == true)
            {
                return "Error: Not logged in with user access.";
            }

            // Check for valid Strings
            if (strFilename.Length == 0)
            {
                return "Filename not specified.";
            }

            // Send request to read specified file.
            string strRequest = "ReadFile" + '`' + strFilename + '`' + iSegment;
            string strResponse;
            if (SendMessage(strRequest, EncryptionMethod.RSA, out strResponse) == false)
            {
                return strResponse;    // Return received error message
            }
            
            // Msg is "OK" + '`' + token + '`' + iTotalSegments + '`' + data
            int idx1 = strResponse.IndexOf( '`', 4 );
            int idx2 = strResponse.IndexOf( '`', idx1+1 );
            iTotalSegments = Int32.Parse( strResponse.Substring( idx1+1, idx2-idx1-1 ) );
            
            // Convert the Base64-encoded string to a byte array.
            bData = Convert.FromBase64String( strResponse.Substring( idx2+1 ) );    


            return "Read file " + Path.GetFileName(strFilename) + ".";
        }

        public string WriteData( string strDestinationFilename, byte[] byteData, bool bAppend )
        {
               // Check for required permissions.
            if (bAdministration == true)
            {
                return "Error: Not logged in with user access.";
            }

            // Check for valid filenames
            if (strDestinationFilename.Length == 0)
            {
                return "Destination filename not specified.";
            }

            // Convert the byte array to a Base64-encoded string.
            string strData = Convert.ToBase64String( byteData );

            // Send request to create specified file.
            string strRequest = "WriteFile" + '`' + strDestinationFilename + '`' + ( bAppend ? "y" : "n" ) + '`' + strData;
            string strResponse;
            if (SendMessage(strRequest, EncryptionMethod.Rinjdael, out strResponse) == false)
            {
                return strResponse;    // Return received error message
            }

            return "Wrote data to file " + Path.GetFileName(strDestinationFilename) + ".";
        }

        public string WriteFile(string strSourceFilename, string strDestinationFilename )
        {
               // Check for required permissions.
            if (bAdministration == true)
            {
                return "Error: Not logged in with user access.";
            }

            // Check for valid filenames
            if (!File.Exists(strSourceFilename))
            {
                return "Source file does not exist.";
            }
            else if (strDestinationFilename.Length == 0)
            {
                return "Destination filename not specified.";
            }

            // Read the contents of the source file.
            byte[] byteData = File.ReadAllBytes( strSourceFilename );

            // Convert the byte array to a Base64-encoded string.
            string strData = Convert.ToBase64String( byteData );

            // Send request to create specified file.
            string strRequest = "WriteFile" + '`' + strDestinationFilename + '`' + "n" + '`' + strData;
            string strResponse;
            if (SendMessage(strRequest, EncryptionMethod.Rinjdael, out strResponse) == false)
            {
                return strResponse;    // Return received error message
            }

            return "Created file " + Path.GetFileName(strDestinationFilename) + ".";
        }

        public string WriteFileSegment(string strSourceFilename, long lStart, int iLength, string strDestinationFilename)
        {
              // Check for required permissions.
            if (bAdministration)
            {
                return "Error: Not logged in with user access.";
            }

            // Check for valid parameters
            if (!File.Exists( strSourceFilename ) )
            {
                return "File does not exist.";
            }
            else if (strDestinationFilename.Length == 0)
            {
                return "Destination filename not specified.";
            }
            else if ( lStart < 0 )
            {
                return "Invalid start parameter.";
            }
            else if ( iLength <= 0 )
            {
                return "Invalid length parameter.";
            }

            // Open the file.
            FileInfo fi = new FileInfo( strSourceFilename );
            if ( fi.Length <= lStart )
            {
                return "Start parameter is beyond the end of the file.";
            }
            else if ( fi.Length < lStart + iLength )
            {
                iLength = (int) ( fi.Length - lStart );
            }

            FileStream fs = File.OpenRead( strSourceFilename );
            fs.Seek( lStart, SeekOrigin.Begin );
            byte[] byteData = new byte[iLength];
            fs.Read( byteData, 0, iLength );
            fs.Close();

            // Convert the byte array to a Base64-encoded string.
            string strData = Convert.ToBase64String( byteData );

            // Send request to create specified file or write a segment.
            string strRequest = "WriteFile" + '`' + strDestinationFilename + '`' + ( lStart == 0 ? "n" : "y" ) + '`' + strData;
            string strResponse;
            if (SendMessage(strRequest, EncryptionMethod.Rinjdael, out strResponse) == false)
            {
                return strResponse;    // Return received error message
            }

            return "Wrote file segment from " + Path.GetFileName( strSourceFilename ) + ".";
        }

        public string MoveFile(string strSourceFilename, string strDestinationFilename)
        {
            // Check for required permissions.
            if (bAdministration == true)
            {
                return "Error: Not logged in with user access.";
            }

               // Check for valid Strings
            if (strSourceFilename.Length == 0)
            {
                return "Source filename not specified.";
            }
            else if (strDestinationFilename.Length == 0)
            {
                return "Destination filename not specified.";
            }

            // Send request to move specified file.
            string strRequest = "MoveFile" + '`' + strSourceFilename + '`' + strDestinationFilename;
            string strResponse;
            if (SendMessage(strRequest, EncryptionMethod.RSA, out strResponse) == false)
            {
                return strResponse;    // Return received error message
            }

            return "Moved file.";
        }

        public string CopyFile(string strSourceFilename, string strDestinationFilename)
        {
            // Check for required permissions.
            if (bAdministration == true)
            {
                return "Error: Not logged in with user access.";
            }

               // Check for valid Strings
            if (strSourceFilename.Length == 0)
            {
                return "Source filename not specified.";
            }
            else if (strDestinationFilename.Length == 0)
            {
                return "Destination filename not specified.";
            }

            // Send request to copy specified file.
            string strRequest = "CopyFile" + '`' + strSourceFilename + '`' + strDestinationFilename;
            string strResponse;
            if (SendMessage(strRequest, EncryptionMethod.RSA, out strResponse) == false)
            {
                return strResponse;    // Return received error message
            }

            return "Copied file.";
        }

        public string DeleteFile(string strFilename)
        {
            // Check for required permissions.
            if (bAdministration == true)
            {
                return "Error: Not logged in with user access.";
            }

            // Check for valid string
            if (strFilename.Length == 0)
            {
                return "Filename not specified.";
            }

            // Send request to delete specified file.
            string strRequest = "DeleteFile" + '`' + strFilename;
            string strResponse;
            if (SendMessage(strRequest, EncryptionMethod.RSA, out strResponse) == false)
            {
                return strResponse;    // Return received error message
            }

            return "Deleted file.";
        }

        public string CreateDirectory(string strDirectoryName)
        {
            // Check for required permissions.
            if (bAdministration == true)
            {
                return "Error: Not logged in with user access.";
            }

               // Check for valid string
            if ( strDirectoryName.Length == 0 )
            {
                return "Directory name not specified.";
            }

            // Send request to create specified directory.
            string strRequest = "CreateDirectory" + '`' + strDirectoryName;
            string strResponse;
            if (SendMessage(strRequest, EncryptionMethod.RSA, out strResponse) == false)
            {
                return strResponse;    // Return received error message
            }

            return "Created directory.";
        }


        public string MoveDirectory(string strSourceDirectory, string strDestinationDirectory)
        {
            // Check for required permissions.
            if (bAdministration == true)
            {
                return "Error: Not logged in with user access.";
            }

            // Check for valid strings
            if (strSourceDirectory.Length == 0)
            {
                return "Source directory not specified.";
            }
            else if (strDestinationDirectory.Length == 0)
            {
                return "Destination directory not specified.";
            }

            // Send request to move specified directory.
            string strRequest = "MoveDirectory" + '`' + strSourceDirectory + '`' + strDestinationDirectory;
            string strResponse;
            if (SendMessage(strRequest, EncryptionMethod.RSA, out strResponse) == false)
            {
                return strResponse;    // Return received error message
            }

            return "Moved directory.";
        }


        public string ReadDirectory(string strDirectory, out ArrayList arraySubdirectories, out ArrayList arrayFiles)
        {
            arraySubdirectories = null;
            arrayFiles = null;

            // Check for required permissions.
            if ( bAdministration == true )
            {
                return "Error: Not logged in with user access.";
            }

            arraySubdirectories = new ArrayList();
            arrayFiles = new ArrayList();

            // Send request to read specified directory.
            string strRequest = "ReadDirectory" + '`' + strDirectory;
            string strResponse;
            if ( SendMessage( strRequest, EncryptionMethod.RSA, out strResponse ) == false )
            {
                return strResponse;    // Return received error message
            }
            
            // Msg is "OK" + '`' + numSubdirectories + '`' + list of subdirectory names + '`' + list of file names
            string[] strings = strResponse.Split( '`' );
            if ( strings.Length != 4 )
            {
                return "Read directory returned incorrect file format.";
            }

            string[] substrings = strings[2].Split( new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries );
            foreach ( string substring in substrings )
            {
                arraySubdirectories.Add( substring );
            }
            substrings = strings[3].Split( new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries );
            foreach ( string substring in substrings )
            {
                arrayFiles.Add( substring );
            }
            
            return "Directory read.";
        }

        public string DeleteDirectory(string strDirectoryName)
        {
            // Check for required permissions.
            if (bAdministration == true)
            {
                return "Error: Not logged in with user access.";
            }

            // Check for valid strings
            if (strDirectoryName.Length == 0)
            {
                return "Directory name not specified.";
            }

            // Send request to delete specified directory.
            string strRequest = "DeleteDirectory" + '`' + strDirectoryName;
            string strResponse;
            if (SendMessage(strRequest, EncryptionMethod.RSA, out strResponse) == false)
            {
                return strResponse;    // Return received error message
            }
 
            return "Deleted directory.";
        }
        #endregion 


        /// <summary>
        /// This function signs, encrypts and sends a message to the server, and
        /// returns the server response after verifying the response signature.  The response
        /// is decrypted if the server encrypted it.
        /// </summary>
        /// <param name="strMessage">The data to encrypt and send.</param>
        /// <param name="enumMessageEncryption">The encryption method to use.</param>
        /// <param name="strServerResponse">The server response only if successful.  Otherwise
        /// a detailed error message.</param>
        /// <returns>Whether the function was successful.</returns>
        private bool SendMessage( string strMessage, EncryptionMethod enumMessageEncryption, out string strServerResponse )
        {
            // ONLY CALL FROM OTHER LOWER LEVEL FUNCTIONS!

            // Append the token
            byte[] byteRandom = new byte[1];
            using ( RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider() )
            {
                rng.GetBytes( byteRandom );
            }
            iToken += byteRandom[0] % 20 + 1;
            strMessage = iToken + "`" + strMessage;

            // Encrypt the message as specified.
            string strData;
            if ( enumMessageEncryption == EncryptionMethod.RSA )
            {
                strData = Encryption.RSA_EncryptString( strMessage, strServerPublicKey );
            }
            else if ( enumMessageEncryption == EncryptionMethod.Rinjdael )
            {
                strData = Encryption.Rijn_EncryptString( strMessage, strRijndael );
            }
            else
            {
                strData = strMessage;
            }

            // Sign the encrypted message
            string strSignature = Encryption.RSA_SignString( strData, strPrivateKey );

            string strResponseSignature;
            EncryptionMethod enumResponseEncryption;

            // Send to the server
            bool bSuccess;
            try
            {
                bSuccess = cryptos.Operation( strData, strSignature, enumMessageEncryption, out strServerResponse, out strResponseSignature, out enumResponseEncryption );
            }
            catch ( System.Exception e )
            {
                strServerResponse = "Error: " + e.Message;
                return false;
            }

            // Validate Response
            if ( strResponseSignature.Length == 0 || !Encryption.RSA_VerifyString( strResponseSignature, strServerResponse, strServerPublicKey ) )
            {
                strServerResponse = "Error: Server response was not properly signed.";
                return false;
            }

            // Decrypt the message
            try
            {
                if ( enumResponseEncryption == EncryptionMethod.RSA )
                {
                    strServerResponse = Encryption.RSA_DecryptString( strServerResponse, strPrivateKey );
                }
                else if ( enumResponseEncryption == EncryptionMethod.Rinjdael )
                {
                    strServerResponse = Encryption.Rijn_DecryptString( strServerResponse, strRijndael );
                }
            }
            catch
            {
                strServerResponse = "Error: Server response was not properly encrypted.";
                return false;
            }

            return bSuccess;
        }
    }
}
