/*
 * Checks that Encrypt with an AES key gives bytes other than the plain UTF-8 text and that Decrypt
 * with the same key returns the text.
 */
using System.Security.Cryptography;
using System.Text;
using LorsaRa.Common.Encryption;
using Xunit;

namespace BuildingDesign.Tests.Common
{
	public class EncryptionTests
	{
		[Fact]
		public void DecryptsWhatItEncrypted()
		{
			using var aes = Aes.Create();
			byte[] data = Helper.Encrypt("proxy password ž", aes, Encoding.UTF8);

			Assert.NotEqual(Encoding.UTF8.GetBytes("proxy password ž"), data);
			Assert.Equal("proxy password ž", Helper.Decrypt(data, aes, Encoding.UTF8));
		}
	}
}
