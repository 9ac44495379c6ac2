/*
 * Turns a Base64 string of DPAPI-protected bytes back into UTF-8 text, using local-machine scope
 * and no extra entropy.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace OmniaWCMService
{
    public static class Security
    {
        public static string Decrypt(string encrypted)
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, DataProtectionScope.LocalMachine));
        }
    }
}
