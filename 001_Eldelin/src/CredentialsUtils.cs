/*
 * Packs a login and password into a versioned binary record encrypted by EncryptedAccountHelper,
 * and reverses that to read them back.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Base;

namespace Eldelin
{
    public static class CredentialsUtils
    {
        /// <summary>
        /// Before encryption the layout is the integer 1 as the format version, then the login,
        /// then the password, each written by BinaryHelper; UnpackLoginPasswordCredentials reads
        /// them back in that same order.
        /// </summary>
        public static byte[] PackLoginPasswordCredentials (string login, string password)
        {
            using (var ms = new MemoryStream ()) {
                BinaryHelper.WriteInteger (1, ms);
                BinaryHelper.WriteString (login, ms);
                BinaryHelper.WriteString (password, ms);
                return EncryptedAccountHelper.Encrypt (ms.ToArray ());
            }
        }

        public static bool UnpackLoginPasswordCredentials (byte[] credentials, out string login, out string password)
        {
            if (credentials == null) {
                login = password = null;
                return false;
            }

            credentials = EncryptedAccountHelper.Decrypt (credentials);

            int offset = 0;
            var version = BinaryHelper.ReadInteger (credentials, ref offset);
            // An unknown version throws instead of returning false; only a null input gives false.
            if (version != 1)
                throw new Exception ("unrecognized credentials version: " + version);

            login = BinaryHelper.ReadString (credentials, ref offset);
            password = BinaryHelper.ReadString (credentials, ref offset);

            return true;
        }
    }
}
