/*
 * Encrypts and decrypts byte arrays and strings with a 128-bit Rijndael cipher using the key and
 * IV in SKey, and stores a username and password in an encrypted file. Save and Load build and
 * split a newline-joined text, SaveRegistry and LoadRegistry turn that text into file bytes and
 * back, and the string helpers wrap Encrypt and Decrypt with UTF-8 plus Base64 or base-16 text.
 * Every method sets up its cipher the same way, so one method's output reads back through its
 * counterpart only while SKey is unchanged.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Base;

namespace Eldelin
{
	public static class EncryptedAccountHelper
	{
		/// <summary>
		/// A null username or password deletes the file through SaveRegistry instead of writing;
		/// otherwise "alice" and "secret" are stored as "alice\nsecret\n".
		/// </summary>
		public static void Save(string file, string username, string password)
		{
			if (username == null || password == null)
				SaveRegistry(file, null);
			else
			{
				string registry = username + "\n" + password + "\n";
				SaveRegistry(file, registry);
			}
		}

		public static bool Load(string file, out string username, out string password)
		{
			string registry = LoadRegistry(file);
			if (string.IsNullOrEmpty(registry))
			{
				username = null;
				password = null;
				return false;
			}

			// Splitting "alice\nsecret\n" gives three segments, the last one empty, so fewer than
			// two means there is no password line.
			var segments = registry.Split('\n');
			if (segments.Length < 2)
			{
				username = null;
				password = null;
				return false;
			}

			username = segments[0];
			password = segments[1];
			return true;
		}

		public static string EncryptString(string blob)
		{
			if (blob == null)
				return null;
			return Convert.ToBase64String(Encrypt(Encoding.UTF8.GetBytes(blob)));
		}

		public static string DecryptString(string blob)
		{
			if (blob == null)
				return null;
			return Encoding.UTF8.GetString(Decrypt(Convert.FromBase64String(blob)));
		}

		/// <summary>
		/// Same as EncryptString, but the ciphertext is written as base-16 text via
		/// Utils.ConvertToBase16, which DecryptString16 reverses.
		/// </summary>
		public static string EncryptString16(string blob)
		{
			if (blob == null)
				return null;
			return Utils.ConvertToBase16(Encrypt(Encoding.UTF8.GetBytes(blob)));
		}

		public static string DecryptString16(string blob)
		{
			if (blob == null)
				return null;
			return Encoding.UTF8.GetString(Decrypt(Utils.ConvertFromBase16(blob)));
		}

		public static byte[] Encrypt(byte[] blob)
		{
			if (blob == null)
				return null;

			using (var cipher = Rijndael.Create())
			{
				cipher.KeySize = 128;
				cipher.BlockSize = 128;
				cipher.IV = SKey.IV;
				cipher.Key = SKey.Key;
                using (var ms = new MemoryStream())
                {
                    // The CryptoStream must be disposed before ms.ToArray: Flush alone does not
                    // emit the final padded block, which is written only on disposal.
                    using (var cs = new CryptoStream(ms, cipher.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(blob, 0, blob.Length);
                        cs.Flush();
                    }

                    return ms.ToArray();
                }
			}
		}

		/// <summary>
		/// Wrong or damaged input can make the cipher throw while reading the final block, and
		/// Decrypt does not catch that.
		/// </summary>
		public static byte[] Decrypt(byte[] blob)
		{
			if (blob == null)
				return null;

			using (var cipher = Rijndael.Create())
			{
				cipher.KeySize = 128;
				cipher.BlockSize = 128;
				cipher.IV = SKey.IV;
				cipher.Key = SKey.Key;
                using (var ms = new MemoryStream(blob))
                using (var cs = new CryptoStream(ms,cipher.CreateDecryptor(),CryptoStreamMode.Read))
				using (var outms = new MemoryStream())
                {
                    Utils.CopyStream(cs, outms);
                    return outms.ToArray();
                }
			}
		}

		public static void SaveRegistry(string filename, string value)
		{
			// Null or empty text removes the file instead, and any error from the delete is
			// swallowed.
			if (string.IsNullOrEmpty(value))
			{
				try
				{
					if (File.Exists(filename)) 
						File.Delete(filename);
				}
				catch {}
			}
			else
			{
				using (var cipher = Rijndael.Create())
				{
					cipher.KeySize = 128;
					cipher.BlockSize = 128;
					cipher.IV = SKey.IV;
					cipher.Key = SKey.Key;
					using (var stroutms = new MemoryStream())
                    {
                        using (var csout = new CryptoStream(stroutms, cipher.CreateEncryptor(), CryptoStreamMode.Write))
                        {
                            byte[] valuebytes = Encoding.UTF8.GetBytes(value);
                            csout.Write(valuebytes, 0, valuebytes.Length);
                            csout.Flush();
                        }
                        // The parent directory is created first so that a first save into a new
                        // folder succeeds.
                        Directory.CreateDirectory(Path.GetDirectoryName(filename));
                        File.WriteAllBytes(filename, stroutms.ToArray());
                    }
				}
			}
		}

		public static string LoadRegistry(string filename)
		{
			try
			{
				using (var cipher = Rijndael.Create())
				{
					cipher.KeySize = 128;
					cipher.BlockSize = 128;
					cipher.IV = SKey.IV;
					cipher.Key = SKey.Key;
                    using (var strinms = new MemoryStream(File.ReadAllBytes(filename)))
                    using (var csin = new CryptoStream(strinms, cipher.CreateDecryptor(), CryptoStreamMode.Read))
                    using (var strinout = new MemoryStream())
                    {
                        Utils.CopyStream(csin, strinout);
                        try
                        {
                            return Encoding.UTF8.GetString(strinout.ToArray());
                        }
                        catch
                        {
                            return "";
                        }
                    }
				}
			}
			catch (FileNotFoundException)
			{
				// reg doesn't exist. it's ok
				return null;
			}
			catch (Exception)
			{
				// Any other failure, such as data that does not decrypt, counts as corruption: the
				// file is deleted so the next load starts empty, and null is returned as for a
				// missing file.
				Log.WriteWarning("Registry file {0} is corrupt. Attempting to delete.", filename);
				try
				{
					File.Delete(filename);
				}
				catch (Exception ex)
				{
					Log.WriteError("Could not delete corrupt registry file {0}: {1}", filename, ex);
				}
				return null;
			}
		}

		/// <summary>
		/// Key and IV shared by every method here; changing either makes all previously written
		/// files and blobs unreadable, and LoadRegistry then deletes such files as corrupt.
		/// </summary>
		public static class SKey
		{
			public static readonly byte[] IV = new byte[] {
				 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
				 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
			};

			public static readonly byte[] Key = new byte[] {
				 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
				 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
			};
		}
	}
}
