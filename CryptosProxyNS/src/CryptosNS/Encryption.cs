/*
 * Wraps .NET cryptography in static helpers that take and return strings: RSA encryption,
 * decryption, signing and verification with XML-serialized keys, Rijndael encryption under a
 * password, and MD5 digests of files or strings. RSA and Rijndael ciphertext leaves the class as
 * Base64 text, and each decrypt method expects exactly the format its matching encrypt method
 * produces. The class keeps no state, so calls need no particular order; keys and passwords are
 * passed in on every call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace CryptosNS {
  /// <summary>
  /// Datenverschlüsselung mit verschiedenen Algorithmen
  ///  
  /// (12.09.06: Kapselung als statische Funktionen)
  /// (08.02.08: Umstellung auf ausschließlich Textdaten; Bytedaten intern als Base64-codierte Strings)
  /// </summary>
  public class Encryption {

    #region RSA encoding
    /// <summary>
    /// The private constructor keeps the class from being instantiated, since every member is
    /// static.
    /// </summary>
    private Encryption() {
    }


    /// <summary>
    /// Neuen Schlüssel erzeugen
    /// </summary>
    public static void RSA_GenerateKeys( out string strPublicKey, out string strPrivateKey ) {
      // The pair comes from one 1024-bit provider; ToXmlString(false) writes only Modulus and
      // Exponent, while true adds the private parameters.
      RSACryptoServiceProvider provider = new RSACryptoServiceProvider( 1024 );
      strPublicKey = provider.ToXmlString( false );
      strPrivateKey = provider.ToXmlString( true );
    }

    /// <summary>
    /// Daten mit RSA ausschließlich mit Public Key verschlüsseln
    /// (08.02.08: Rückgabe von string mit Base64-codiertem verschlüsseltem Byte-Array)
    /// </summary>
    public static string RSA_EncryptBytes( byte[] bSourceData, string strPublicKey ) {
      RSACryptoServiceProvider provider = new RSACryptoServiceProvider();
      provider.FromXmlString( strPublicKey );

      // Splits the input into 32-byte blocks plus one final remainder block. For example, 70 bytes
      // give 70/32+1 = 3 blocks of 32, 32 and 6 bytes. A length that is a multiple of 32, or zero,
      // leaves an empty final block, which is still encrypted.
      int cntBlocks = bSourceData.Length / 32 + 1;
      byte[][] encryptData = new byte[cntBlocks][];
      int pos = 0;


      for ( int i = 1; i <= cntBlocks; i++ ) {
        if ( i == cntBlocks ) {
          encryptData[i - 1] = new byte[bSourceData.Length - pos];
          Array.ConstrainedCopy( bSourceData, pos, encryptData[i - 1], 0, encryptData[i - 1].Length );
        }
        else {
          encryptData[i - 1] = new byte[32];
          Array.ConstrainedCopy( bSourceData, pos, encryptData[i - 1], 0, 32 );
          pos += 32;
        }
      }
      string encryptString = "";
      for ( int i = 0; i < encryptData.Length; i++ ) {
        // Each block is encrypted with OAEP padding (true). The Base64 pieces are joined with no
        // separator, so RSA_DecryptBytes must split them by length alone.
        encryptString += Convert.ToBase64String( provider.Encrypt( encryptData[i], true ) );
      }

      return encryptString;
    }

    /// <summary>
    /// Daten mit RSA ausschließlich mit Public Key verschlüsseln
    /// </summary>
    public static string RSA_EncryptString( string strSourceData, string strPublicKey ) {
      return RSA_EncryptBytes( Encoding.UTF8.GetBytes( strSourceData ), strPublicKey );
    }

    /// <summary>
    /// Daten mit RSA ausschließlich mit Private Key entschlüsseln
    /// (08.02.08: Rückgabe von Bytedatenarray)
    /// </summary>
    public static byte[] RSA_DecryptBytes( string strSourceData, string strPrivateKey ) {
      RSACryptoServiceProvider provider = new RSACryptoServiceProvider();
      provider.FromXmlString( strPrivateKey );

      string decryptString = "";
      Queue decryptQueue = new Queue();
      while ( strSourceData.Length != 0 ) {
        // Every RSA ciphertext block is KeySize/8 bytes, so its Base64 form has a fixed length.
        // For a 1024-bit key that is (128+2)/3*4 = 172 characters. Math.Min lets a shorter final
        // remainder through.
        decryptString = strSourceData.Substring( 0, Math.Min( strSourceData.Length, ( provider.KeySize / 8 + 2 ) / 3 * 4 ) );   // one Base64 block per key length
        decryptQueue.Enqueue( decryptString );
        strSourceData = strSourceData.Remove( 0, decryptString.Length );
      }
      decryptQueue.TrimToSize();
      int cntBlocks = decryptQueue.Count;
      ArrayList array = new ArrayList();
      int totalLength = 0;

      for ( int i = 1; i <= cntBlocks; i++ ) {
        decryptString = (string)decryptQueue.Dequeue();
        // Decrypts with OAEP to match RSA_EncryptBytes. A wrong key or damaged chunk throws here,
        // because this method does not catch exceptions.
        byte[] nextBytes = provider.Decrypt( Convert.FromBase64String( decryptString ), true );
        totalLength += nextBytes.Length;
        array.Add( nextBytes );
      }

      // The decrypted blocks are joined in queue order, which restores the original byte order
      // because the queue is first in, first out.
      byte[] sourceData = new byte[totalLength];
      int offset = 0;
      foreach ( byte[] decryptData in array ) {
        Array.ConstrainedCopy( decryptData, 0, sourceData, offset, decryptData.Length );
        offset += decryptData.Length;
      }

      return sourceData;
    }

    /// <summary>
    /// Daten mit RSA ausschließlich mit Private Key entschlüsseln
    /// </summary>
    public static string RSA_DecryptString( string strSourceData, string strPrivateKey ) {
      // Decodes as UTF-8, the same encoding RSA_EncryptString uses, so text round-trips.
      return Encoding.UTF8.GetString( RSA_DecryptBytes( strSourceData, strPrivateKey ) );
    }

    /// <summary>
    /// Daten mit RSA signieren (Private Key)
    /// </summary>
    public static string RSA_SignString( string strSourceData, string strPrivateKey ) {
      return RSA_SignBytes( Encoding.UTF8.GetBytes( strSourceData ), strPrivateKey );
    }

    /// <summary>
    /// Daten mit RSA signieren (Private Key)
    /// </summary>
    public static string RSA_SignBytes( byte[] bSourceData, string strPrivateKey ) {
      RSACryptoServiceProvider provider = new RSACryptoServiceProvider();
      provider.FromXmlString( strPrivateKey );

      SHA1 sha1 = SHA1.Create();
      byte[] hashvalue = sha1.ComputeHash( bSourceData );
      // Hashes the data with SHA1 and signs the hash; the OID tells SignHash which hash algorithm
      // produced it. RSA_VerifyBytes must hash the same way.
      byte[] signature = provider.SignHash( hashvalue, CryptoConfig.MapNameToOID( "SHA1" ) );

      return Convert.ToBase64String( signature );
    }

    /// <summary>
    /// Schlüssel auf Gültigkeit prüfen
    /// </summary>
    public static bool RSA_VerifyKey( string strKey ) {
      try {
        RSACryptoServiceProvider provider = new RSACryptoServiceProvider();
        // A key counts as valid when FromXmlString parses it without throwing. It is never used
        // for any operation here, so a public key and a private key both pass.
        provider.FromXmlString( strKey );
        return true;
      }
      catch {
        return false;
      }
    }

    /// <summary>
    /// Daten mit RSA verifizieren (Public Key)
    /// </summary>
    public static bool RSA_VerifyString( string strSignature, string strSourceData, string strPublicKey ) {
      return RSA_VerifyBytes( strSignature, Encoding.UTF8.GetBytes( strSourceData ), strPublicKey );
    }

    /// <summary>
    /// Daten mit RSA verifizieren (Public Key)
    /// </summary>
    public static bool RSA_VerifyBytes( string strSignature, byte[] bSourceData, string strPublicKey ) {
      RSACryptoServiceProvider provider = new RSACryptoServiceProvider();
      provider.FromXmlString( strPublicKey );

      SHA1 sha1 = SHA1.Create();
      byte[] hashvalue = sha1.ComputeHash( bSourceData );

      // Returns false on a mismatch. A signature that is not valid Base64 throws instead.
      return provider.VerifyHash( hashvalue, CryptoConfig.MapNameToOID( "SHA1" ), Convert.FromBase64String( strSignature ) );
    }

    /// <summary>
    /// Public key aus Private key extrahieren
    /// </summary>
    public static string RSA_ExtractPublicKeyFromPrivateKey( string strPrivateKey ) {
      // Cuts the XML just after the closing Exponent tag (11 characters long) and closes the root
      // element. This keeps only Modulus and Exponent and relies on them appearing before the
      // private elements, as ToXmlString writes them. Without both tags in that order the result
      // is null.
      if ( strPrivateKey.Contains( "</Exponent>" ) && strPrivateKey.IndexOf( "</RSAKeyValue>", strPrivateKey.IndexOf( "</Exponent>" ) ) > -1 ) {
        return strPrivateKey.Substring( 0, strPrivateKey.IndexOf( "</Exponent>" ) + 11 ) + "</RSAKeyValue>";
      }
      return null;
    }
    #endregion


    #region Rijndael encoding
    /// <summary>
    /// Passwort erzeugen
    /// </summary>
    public static string Rijn_CreatePassword() {
      StringBuilder strPassword = new StringBuilder(128);
      RandomNumberGenerator rndGenerator = RandomNumberGenerator.Create();
      byte[] bRandom = new byte[1];
      while(strPassword.Length < 128) {
        rndGenerator.GetBytes(bRandom);
        // Format "X" writes each random byte as hex without zero padding, so 0x0A adds "A" and
        // 0xFF adds "FF". The loop stops once the length reaches 128, so the password can end up
        // 129 characters long.
        strPassword.Append(bRandom[0].ToString("X"));
      }

      return strPassword.ToString();
    }

    /// <summary>
    /// Text mit Rijndael verschlüsseln
    /// (08.02.08: Rückgabe von Base64-codiertem verschlüsseltem Byte-Array)
    /// </summary>
    public static string Rijn_EncryptString( string strClearText, string strPassword ) {
      // Uses UTF-16 (Encoding.Unicode), not the UTF-8 used by the RSA helpers. Rijn_DecryptString
      // decodes with the same encoding.
      byte[] bClearText = Encoding.Unicode.GetBytes( strClearText );

      return Rijn_EncryptBytes( bClearText, strPassword );
    }
    
    /// <summary>
    /// Array mit Rijndael verschlüsseln
    /// (08.02.08: Rückgabe von Base64-codiertem verschlüsseltem Byte-Array)
    /// </summary>
    public static string Rijn_EncryptBytes( byte[] bData, string strPassword ) {
      // Key und Initialvektor per Passwort berechnen
      PasswordDeriveBytes passwordBytes = new PasswordDeriveBytes(strPassword, 
        new byte[] { 0x53, 0x61, 0x6c, 0x74, 0x50, 0x6c, 0x61, 0x63, 0x65, 0x68, 0x6f, 0x6c, 0x64 });
      
      MemoryStream memStream = new MemoryStream();
      Rijndael RijndaelAlg = Rijndael.Create();

      // The key must be read before the IV. Each GetBytes call continues the derived stream, so
      // swapping these two lines changes both values and breaks decryption of existing data.
      RijndaelAlg.Key = passwordBytes.GetBytes(32); // Schlüssel mit 256 Bit
      RijndaelAlg.IV = passwordBytes.GetBytes(16); // InitialisierungsVektor bzw. Initialisierungswert mit 128 Bit

      CryptoStream cryptoStream = new CryptoStream(memStream, RijndaelAlg.CreateEncryptor(), CryptoStreamMode.Write);
      cryptoStream.Write(bData, 0, bData.Length);

      // Closing the CryptoStream writes the final padded block. Without it the ciphertext would be
      // truncated. MemoryStream.ToArray still works after the stream is closed.
      cryptoStream.Close();

      byte[] bEncryptedData = memStream.ToArray();
      return Convert.ToBase64String(bEncryptedData);
    }

    /// <summary>
    /// Text mit Rijndael entschlüsseln
    /// (08.02.08: Umstellung auf Base64-codierten verschlüsselten Byte-Array)
    /// </summary>
    public static string Rijn_DecryptString( string strCipherText, string strPassword ) {
      // Passes on the null that Rijn_DecryptBytes returns on failure instead of decoding it.
      byte[] bData = Rijn_DecryptBytes( strCipherText, strPassword );
      if(bData == null) {
        return null;
      } else {
        return Encoding.Unicode.GetString( bData );
      }
    }

    /// <summary>
    /// Array mit Rijndael entschlüsseln
    /// (08.02.08: Umstellung auf Base64-codierten verschlüsselten Byte-Array)
    /// </summary>
    public static byte[] Rijn_DecryptBytes( string strCipherText, string strPassword ) {
      try {
        byte[] bCipherText = Convert.FromBase64String(strCipherText);
        // Key und Initialvektor per Passwort berechnen
        PasswordDeriveBytes passwordBytes = new PasswordDeriveBytes(strPassword,
          new byte[] { 0x53, 0x61, 0x6c, 0x74, 0x50, 0x6c, 0x61, 0x63, 0x65, 0x68, 0x6f, 0x6c, 0x64 });

        MemoryStream memStream = new MemoryStream();
        Rijndael RijndaelAlg = Rijndael.Create();

        RijndaelAlg.Key = passwordBytes.GetBytes(32); // Schlüssel mit 256 Bit
        RijndaelAlg.IV = passwordBytes.GetBytes(16); // InitialisierungsVektor mit 128 Bit

        CryptoStream cryptoStream = new CryptoStream(memStream, RijndaelAlg.CreateDecryptor(), CryptoStreamMode.Write);
        cryptoStream.Write(bCipherText, 0, bCipherText.Length);

        // With a wrong password, padding validation usually fails during this final flush and
        // throws.
        cryptoStream.Close();

        byte[] clearBytes = memStream.ToArray();
        return clearBytes;
      } catch {
        // Any exception, whether from bad Base64, a padding error or anything else, is reported to
        // callers only as null.
        return null;
      }
    }
    #endregion

    public static string MD5_ComputeHashcodeFromFile( string strFilename ) {
      // FileShare.ReadWrite lets the file be opened while other processes still have it open for
      // writing.
      FileStream stream = new FileStream( strFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite );
      MD5CryptoServiceProvider provider = new MD5CryptoServiceProvider();
      byte[] hashcode = provider.ComputeHash( stream );
      stream.Close();
      string strMD5 = "";
      foreach ( byte b in hashcode ) {
        // Writes each of the 16 hash bytes as a three-digit decimal, giving 48 characters. For
        // example, 5 gives "005", 42 gives "042" and 200 gives "200".
        strMD5 += (b < 100) ? "0" : "";
        strMD5 += (b < 10) ? "0" : "";
        strMD5 += b;
      }
      
      return strMD5;
    }

    public static string MD5_ComputeHashcodeFromString( string strString ) {
      MD5CryptoServiceProvider provider = new MD5CryptoServiceProvider();
      // The string is encoded as ASCII, so characters outside ASCII become '?' before hashing, and
      // different inputs can hash alike.
      byte[] hashcode = provider.ComputeHash( Encoding.ASCII.GetBytes( strString ) );
      string strMD5 = "";
      foreach ( byte b in hashcode ) {
        strMD5 += (b < 100) ? "0" : "";
        strMD5 += (b < 10) ? "0" : "";
        strMD5 += b;
      }

      return strMD5;
    }
  }
}
