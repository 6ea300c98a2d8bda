using System;
using System.Security.Cryptography;
using System.Text;

namespace MireBex.Infrastructure
{
    /// <summary>Device settings marked secret are stored encrypted for the current Windows user.</summary>
    public static class DeviceSecrets
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ElmeRen device secret");

        public static string Protect(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser));
        }

        /// <summary>A value that cannot be decrypted (another user or machine) reads as empty.</summary>
        public static string Unprotect(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), Entropy, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex)
            {
                Log.Error("Read device secret", ex);
                return "";
            }
        }
    }
}
