using LorsaRa.Common;
using System;
using System.Text;
using System.Security.Cryptography;

namespace BuildingDesign.Services
{
    /// <summary>
    /// Default implementation of <see cref="IHashService"/>.
    /// </summary>
    /// <remarks>
    /// Single-threaded class; hashing is performed using private, reusable <see cref="SHA512"/> and <see cref="StringBuilder"/> instances.
    /// </remarks>
    public class HashService : IHashService, IDisposable
    {
        #region fields

        /// <summary>
        /// Appended to every value passed to Hash, so identical inputs hash differently per
        /// application name.
        /// </summary>
        private string _applicationName;
        private SHA512 _sha512;
        private StringBuilder _stringBuilder;

        #endregion fields

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="applicationName">Name of application.</param>
        public HashService(string applicationName)
        {
            _applicationName = applicationName;

            // One SHA512 and one StringBuilder are reused by every call, so an instance must not
            // be shared across threads.
            _sha512 = SHA512.Create();
            _stringBuilder = new StringBuilder();
        }

        #region IHashService Members

        public string Hash(string value)
        {
            // Null and empty input are returned unchanged rather than hashed, so callers can get
            // null back.
            if (String.IsNullOrEmpty(value)) {

                return value;
            }

            value += _applicationName;
            return FinalizeHash(value);
        }

        public string HashStringWithoutApplicationNameSufix(string value)
        {
            if (String.IsNullOrEmpty(value)) {

                return value;
            }

            return FinalizeHash(value);
        }

        #endregion IHashService Members

        /// <summary>
        /// Releases unmanaged resources held by this <see cref="HashService"/> instance.
        /// </summary>
        public void Dispose()
        {
            _sha512.Dispose();
        }

        /// <summary>
        /// Finalizes the hashing of specified string according to this class particular specialization.
        /// </summary>
        /// <param name="value">The string value to be hashed.</param>
        private string FinalizeHash(string value)
        {
            // UTF-16 bytes are hashed, so the result differs from a hash of the same text encoded
            // as UTF-8.
            byte[] sourceBytes = Encoding.Unicode.GetBytes(value);

            byte[] hashBytes = _sha512.ComputeHash(sourceBytes);

            // Each of the 64 hash bytes becomes two uppercase hex digits, giving a 128-character
            // string.
            for (int i = 0; i < hashBytes.Length; ++i) {

                _stringBuilder.Append(hashBytes[i].ToString("X2"));
            }

            value = _stringBuilder.ToString();
            // Cleared after reading so the reused builder starts empty on the next call.
            _stringBuilder.Clear();

            return value;
        }
    }
}
