using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Vellevio {
	/// <summary>
	/// Encryption class extenstions STR, calc MD5 checksums for files and un/encrypt strings
	/// </summary>
	public static class Encrypter {
		/// <summary>
		/// Conevert sting to SHA256 hashed string
		/// Exmple: "asdf".SHA256Hash
		/// </summary>
		/// <param name="password">String to hash</param>
		/// <returns>Base64 encoded SHA256 hash</returns>
		public static string SHA256Hash(this string password) {
			// A null input throws here. The 32-byte digest always gives 44 Base64 characters.
			var messageBytes = new UTF8Encoding().GetBytes(password);
			byte[] hashValue;
			// SHA256 is disposable by using
			using(SHA256Managed sha256 = new SHA256Managed()) {
				hashValue = sha256.ComputeHash(messageBytes);
			}
			return Convert.ToBase64String(hashValue);
		}

		/// <summary>
		/// Calculate MD5 checksum for given file, return string
		/// Example: "c:\\temp\\pic.jpg".CalculateMD5FileHash()
		/// </summary>
		/// <param name="filename">Typed full path for file, returns hash</param>
		/// <returns>Lower case hex MD5 hash of the file</returns>
		public static string CalculateMD5FileHash(this string filename) {
			using(var md5 = MD5.Create()) {
				using(var stream = File.OpenRead(filename)) {
					// The 16-byte digest gives 32 lowercase hex characters with the dashes
					// removed.
					return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
				}
			}
		}

		/// <summary>
		/// Calculate MD5 checksum for string, return string
		/// Example: "password".CalculateMD5StringHash
		/// </summary>
		/// <param name="str">Input string to hash</param>
		/// <returns>MD5 hash string for imput parameter</returns>
		public static string CalculateMD5StringHash(this string str) {
			using(var md5 = MD5.Create()) {
				return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(str))).Replace("-", "").ToLowerInvariant();
			}
		}

		/// <summary>
		/// Encrypts a string with AES CBC PKCS7
		/// Example: "blabla".Encrypt(key)
		/// </summary>
		/// <param name="text">String to encrypt</param>
		/// <param name="key">Key to use for encryption</param>
		/// <exception cref="ArgumentException"></exception>
		public static string Encrypt(this string text, string key) {
			if(string.IsNullOrEmpty(key)) {
				throw new ArgumentException("Key must have valid value.", nameof(key));
			}
			if(string.IsNullOrEmpty(text)) {
				throw new ArgumentException("The text must have valid value.", nameof(text));
			}
			var plainText = Encoding.UTF8.GetBytes(text);
			var sha256CryptoServiceProvider = new SHA256CryptoServiceProvider();
			var keyBytes = new byte[24];
			// The AES key is the first 24 bytes of the SHA-256 of the key string, which makes a
			// 192-bit key. Decrypt must derive it the same way.
			Buffer.BlockCopy(sha256CryptoServiceProvider.ComputeHash(Encoding.UTF8.GetBytes(key)), 0, keyBytes, 0, keyBytes.Length);
			sha256CryptoServiceProvider.Dispose();
			using(var aes = Aes.Create()) {
				if(aes == null) {
					throw new ArgumentException("Parameter must not be null.", nameof(aes));
				}
				aes.Key = keyBytes;
				// Aes.Create supplies a fresh random IV, so the same text encrypts differently on
				// each call.
				using(var encryptor = aes.CreateEncryptor(aes.Key, aes.IV)) {

					using(var encryptedStream = new MemoryStream()) {
						using(var cryptoStream = new CryptoStream(encryptedStream, encryptor, CryptoStreamMode.Write)) {
							using(var textStream = new MemoryStream(plainText)) {
								textStream.CopyTo(cryptoStream);
							}
						}
						// This is read after the CryptoStream is disposed, so the final padded
						// block is included.
						var encrypedByte = encryptedStream.ToArray();
						// The layout is the 16-byte IV followed by the ciphertext, then Base64.
						// For example, 5 bytes of text pad to 16, which gives 32 bytes and 44
						// characters.
						var encryptedText = new byte[aes.IV.Length + encrypedByte.Length];
						Array.ConstrainedCopy(aes.IV, 0, encryptedText, 0, aes.IV.Length);
						Array.ConstrainedCopy(encrypedByte, 0, encryptedText, aes.IV.Length, encrypedByte.Length);
						return Convert.ToBase64String(encryptedText);
					}
				}
			}
		}

		/// <summary>
		/// Decrypts a string with AES CBC PKCS7 only
		/// </summary>
		/// <param name="encryptedText"></param>
		/// <param name="key"></param>
		/// <exception cref="ArgumentException"></exception>
		public static string Decrypt(this string encryptedText, string key) {
			if(string.IsNullOrEmpty(key)) {
				throw new ArgumentException("Key must have valid value.", nameof(key));
			}
			if(string.IsNullOrEmpty(encryptedText)) {
				throw new ArgumentException("The encrypted text must have valid value.", nameof(encryptedText));
			}
			var encryptedBytes = Convert.FromBase64String(encryptedText);
			var sha256CryptoServiceProvider = new SHA256CryptoServiceProvider();
			var keyBytes = new byte[24];
			Buffer.BlockCopy(sha256CryptoServiceProvider.ComputeHash(Encoding.UTF8.GetBytes(key)), 0, keyBytes, 0, keyBytes.Length);
			sha256CryptoServiceProvider.Dispose();
			using(var aes = Aes.Create()) {
				if(aes == null) {
					throw new ArgumentException("Parameter must not be null.", nameof(aes));
				}
				aes.Key = keyBytes;
				var IV = new Byte[aes.IV.Length];
				// The ciphertext length is the total minus the IV. Input shorter than 16 bytes
				// gives a negative length and throws.
				var txt = new Byte[encryptedBytes.Length - IV.Length];
				Array.ConstrainedCopy(encryptedBytes, 0, IV, 0, IV.Length);
				Array.ConstrainedCopy(encryptedBytes, IV.Length, txt, 0, txt.Length);
				// The IV comes from the first block, matching the layout Encrypt writes.
				aes.IV = IV;
				using(var decryptor = aes.CreateDecryptor(aes.Key, aes.IV)) {
					using(var plainTextStream = new MemoryStream()) {
						using(var decryptStream = new CryptoStream(plainTextStream, decryptor, CryptoStreamMode.Write)) {
							using(var encryptedTextStream = new MemoryStream(txt)) {
								encryptedTextStream.CopyTo(decryptStream);
							}
						}
						// A wrong key or damaged data typically fails the padding check when the
						// stream is disposed, throwing before this line.
						return Encoding.UTF8.GetString(plainTextStream.ToArray());
					}
				}
			}
		}
	}
}
