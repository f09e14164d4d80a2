using Clarity.Tasks.Helpers;
using System;
using System.Linq;
using System.Text;

namespace Clarity.DistributedTasks.TaskConfigHelpers {
	/// <summary>
	/// Provides decryption utilities for sensitive configuration data.
	/// The default key is built from the Default_A and Default_Z configuration values.
	/// </summary>
	internal class CryptoSecurityHelper {

		/// <summary>
		/// Decrypts a value whose prefix identifies it as encrypted. If no key is given, the default key from configuration is used.
		/// </summary>
		/// <param name="value">The value to decrypt (may be encrypted or plain text)</param>
		/// <param name="s">The key to use; when empty, the default key is used</param>
		/// <returns>The decrypted value, or original value if not encrypted</returns>
		internal static string DecryptValue(string value, string s = null) {
			if (string.IsNullOrEmpty(value)) {
				return "";
			}
			if (string.IsNullOrEmpty(s)) {
				s = GetA() + GetZ();
			}

			if (value.StartsWith(SecurityConsts.EncryptedStartString, StringComparison.OrdinalIgnoreCase)) {
				var encryptedPart = value.Substring(SecurityConsts.EncryptedStartString.Length);
				if (string.IsNullOrEmpty(encryptedPart)) {
					return "";
				}
				return EncryptionHelper.Decrypt(encryptedPart, s, true, true);
			}
			if (value.StartsWith(SecurityConsts.EncryptedStartStringAlt, StringComparison.OrdinalIgnoreCase)) {
				var encryptedPart = value.Substring(SecurityConsts.EncryptedStartStringAlt.Length);
				if (string.IsNullOrEmpty(encryptedPart)) {
					return "";
				}
				return EncryptionHelper.Decrypt(encryptedPart, s, true, true);
			}
			if (value.StartsWith(SecurityConsts.EncryptedStartStringAlt256, StringComparison.OrdinalIgnoreCase)) {
				var encryptedPart = value.Substring(SecurityConsts.EncryptedStartStringAlt256.Length);
				if (string.IsNullOrEmpty(encryptedPart)) {
					return "";
				}
				return EncryptionHelper.DecryptSHA256(encryptedPart, s, true);
			}
			// Old way
			if (value.StartsWith("___")) {
				return EncryptionHelper.Decrypt(value.Substring(3), s, true, true);
			}
			return value;
		}

		/// <summary>
		/// Checks whether a given string is identified as encrypted based on its prefix.
		/// </summary>
		/// <param name="value">The string to check.</param>
		/// <returns>True if the string starts with an encryption identifier, otherwise false.</returns>
		internal static bool IsEncrypted(string value) {
			if (string.IsNullOrEmpty(value)) {
				return false;
			}
			if (value.StartsWith(SecurityConsts.EncryptedStartString, StringComparison.OrdinalIgnoreCase)) {
				return true;
			}
			if (value.StartsWith(SecurityConsts.EncryptedStartStringAlt, StringComparison.OrdinalIgnoreCase)) {
				return true;
			}
			if (value.StartsWith("___")) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Retrieves and decodes the default value (A) from task configuration.
		/// This serves as one component of the encryption key.
		/// </summary>
		/// <returns>The decoded default A value as a string</returns>
		private static string GetA() {
			var enc = new TaskConfigHelper();
			var stringB64 = enc.Get("Default_A");
			Byte[] bytes = System.Convert.FromBase64String(stringB64);
			return System.Text.Encoding.UTF8.GetString(bytes);
		}

		/// <summary>
		/// Retrieves and decodes the default value (Z) from task configuration.
		/// This serves as one component of the encryption key.
		/// </summary>
		/// <returns>The decoded default Z value as a string</returns>
		private static string GetZ() {
			var enc = new TaskConfigHelper();
			var stringB64 = enc.Get("Default_Z");
			Byte[] bytes = System.Convert.FromBase64String(stringB64);
			return System.Text.Encoding.UTF8.GetString(bytes);
		}
	}
}
