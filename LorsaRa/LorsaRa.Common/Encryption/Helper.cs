using System.Security.Cryptography;
using System.Text;

namespace LorsaRa.Common.Encryption
{
	public static class Helper
	{
		/// <summary>
		/// The text <paramref name="value"/> in <paramref name="encoding"/>, encrypted with the key and
		/// initialization vector of <paramref name="algorithm"/>.
		/// </summary>
		public static byte[] Encrypt(string value, SymmetricAlgorithm algorithm, Encoding encoding)
		{
			ValidationHelper.ValidateNonNullArgument(value, nameof(value));
			ValidationHelper.ValidateNonNullArgument(algorithm, nameof(algorithm));
			ValidationHelper.ValidateNonNullArgument(encoding, nameof(encoding));

			byte[] data = encoding.GetBytes(value);
			using (var encryptor = algorithm.CreateEncryptor())
			{
				return encryptor.TransformFinalBlock(data, 0, data.Length);
			}
		}

		/// <summary>
		/// The text encrypted by <see cref="Encrypt"/> with the same key, initialization vector and encoding.
		/// </summary>
		/// <exception cref="CryptographicException">The data was not encrypted with this key.</exception>
		public static string Decrypt(byte[] data, SymmetricAlgorithm algorithm, Encoding encoding)
		{
			ValidationHelper.ValidateNonNullArgument(data, nameof(data));
			ValidationHelper.ValidateNonNullArgument(algorithm, nameof(algorithm));
			ValidationHelper.ValidateNonNullArgument(encoding, nameof(encoding));

			using (var decryptor = algorithm.CreateDecryptor())
			{
				return encoding.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
			}
		}
	}
}
