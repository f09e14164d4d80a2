namespace Clarity.DistributedTasks.TaskConfigHelpers {
	internal class SecurityConsts {

		// Prefix that marks a string as encrypted.
		public const string EncryptedStartString = "___aescr|||";

		public const string EncryptedStartStringAlt = "aes|||";

		public const string EncryptedStartStringAlt256 = "sha256|||";
	}
}
