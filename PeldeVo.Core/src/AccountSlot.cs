using System;
using System.Security.Cryptography;
using System.Text;

namespace PeldeVo.Core
{
    /// <summary>
    /// One saved account of the <see cref="AccountVault"/>. The password is kept only as a DPAPI
    /// blob (current user), so the vault file never holds it in plain text.
    /// </summary>
    public sealed class AccountSlot
    {
        public string Username { get; set; } = "";
        /// <summary>Base64 of the DPAPI-protected UTF-8 password; empty when none is saved.</summary>
        public string ProtectedPassword { get; set; } = "";
        public string LineId { get; set; } = "line1";
        /// <summary>0-based character slot the game logs into.</summary>
        public int AutoLoginCharacterIndex { get; set; }
        public string FenvotixAccount { get; set; }
        /// <summary>Both user name and password were filled in when the slot was saved.</summary>
        public bool Completed { get; set; }
        /// <summary>Relaunch the game when it ends, crashes or is cut off.</summary>
        public bool AutoRelogin { get; set; } = true;

        /// <summary>
        /// The saved password, or "" when none is saved or it cannot be unprotected (another user or
        /// machine).
        /// </summary>
        public string GetPassword(byte[] optionalEntropy)
        {
            if (string.IsNullOrEmpty(ProtectedPassword)) return "";
            try
            {
                byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(ProtectedPassword), optionalEntropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception)
            {
                return "";
            }
        }

        public void SetPassword(string password, byte[] optionalEntropy)
        {
            ProtectedPassword = string.IsNullOrEmpty(password) ? ""
                : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), optionalEntropy, DataProtectionScope.CurrentUser));
        }
    }
}
