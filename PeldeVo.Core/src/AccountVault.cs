/*
 * Keeps a fixed set of account slots, one per allowed client, and stores them as JSON under the
 * client root. The constructor fills every slot with an empty AccountSlot, so Slots always has
 * exactly ClientLimit.DefaultMaxClients entries. Load copies whatever it can parse onto those
 * slots in file order, and Save writes the whole set back. UpdateSlot overwrites one slot's fields
 * and saves at once, so an edit is on disk before the method returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PeldeVo.Core
{
    /// <summary>
    /// The saved accounts: <see cref="ClientLimit.DefaultMaxClients"/> slots kept in
    /// <c>.launcher/accounts.json</c> under the client root, the per-account state the signed file
    /// list leaves out. Passwords are stored DPAPI-protected.
    /// </summary>
    public sealed class AccountVault
    {
        /// <summary>
        /// Also used by the launcher window for other per-launcher files, such as the what's-new
        /// marker and the locale staging folder.
        /// </summary>
        public const string DirectoryName = ".launcher";
        public const string FileName = "accounts.json";

        /// <summary>
        /// Its length is set in the constructor; Load and UpdateSlot only replace or change entries
        /// and never add or remove them, so an index is always a valid slot number.
        /// </summary>
        private readonly List<AccountSlot> slots = new List<AccountSlot>();

        public AccountVault(string clientRoot)
        {
            if (string.IsNullOrEmpty(clientRoot)) throw new ArgumentNullException("clientRoot");
            // GetFullPath resolves a relative root once, here, so every later read or write uses
            // the same absolute path.
            FilePath = Path.Combine(Path.GetFullPath(clientRoot), DirectoryName, FileName);
            // Every slot exists before any file is read, so an empty, short or missing file still
            // leaves each index usable.
            for (int i = 0; i < ClientLimit.DefaultMaxClients; i++) slots.Add(new AccountSlot());
        }

        public string FilePath { get; private set; }
        public IReadOnlyList<AccountSlot> Slots { get { return slots; } }

        /// <summary>
        /// The vault saved under <paramref name="clientRoot"/>; a missing or unreadable file gives
        /// empty slots.
        /// </summary>
        public static AccountVault Load(string clientRoot)
        {
            var vault = new AccountVault(clientRoot);
            try
            {
                if (!File.Exists(vault.FilePath)) return vault;
                // Json.List reads the "slots" array. The loop bound cuts off extra entries and
                // leaves unmatched slots as constructed: for example, 3 saved entries fill slots 0
                // to 2 and leave the rest empty.
                List<object> saved = Json.List(Json.ParseObject(File.ReadAllText(vault.FilePath, Encoding.UTF8)), "slots");
                for (int i = 0; i < saved.Count && i < vault.slots.Count; i++)
                {
                    object node = saved[i];
                    // Absent strings fall back to an empty username and password and to "line1",
                    // the same default UpdateSlot applies; FenvotixAccount stays null when absent.
                    vault.slots[i] = new AccountSlot
                    {
                        Username = Json.Str(node, "username") ?? "",
                        ProtectedPassword = Json.Str(node, "password") ?? "",
                        LineId = Json.Str(node, "lineId") ?? "line1",
                        AutoLoginCharacterIndex = (int)Json.Long(node, "charIdx"),
                        FenvotixAccount = Json.Str(node, "fenvotixAccount"),
                        Completed = Json.Bool(node, "completed"),
                        AutoRelogin = Json.Bool(node, "autoRelogin")
                    };
                }
            }
            catch (Exception)
            {
                // Any read or parse failure also resets slots that had already been filled, so a
                // damaged file never yields a mix of saved data and defaults.
                for (int i = 0; i < vault.slots.Count; i++) vault.slots[i] = new AccountSlot();
            }
            return vault;
        }

        /// <summary>Writes every slot to a temp file and renames it over the vault file.</summary>
        public void Save()
        {
            var saved = new List<object>();
            foreach (AccountSlot slot in slots)
            {
                saved.Add(new Dictionary<string, object>
                {
                    { "username", slot.Username },
                    { "password", slot.ProtectedPassword },
                    { "lineId", slot.LineId },
                    { "charIdx", slot.AutoLoginCharacterIndex },
                    { "fenvotixAccount", slot.FenvotixAccount },
                    { "completed", slot.Completed },
                    { "autoRelogin", slot.AutoRelogin }
                });
            }
            // Creates the .launcher folder on the first save; an existing folder is left as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // UTF8Encoding(false) writes no byte-order mark, so the file starts directly with the
            // JSON text.
            LauncherSelfUpdater.WriteAtomic(FilePath, new UTF8Encoding(false).GetBytes(Json.Stringify(new Dictionary<string, object> { { "slots", saved } })));
        }

        /// <summary>Replaces what slot <paramref name="slotIndex"/> holds and saves the vault.</summary>
        public void UpdateSlot(int slotIndex, string username, string password, string lineId, int charIdx,
            string fenvotixAccount, bool completed, bool autoRelogin)
        {
            if (slotIndex < 0 || slotIndex >= slots.Count) throw new ArgumentOutOfRangeException("slotIndex");
            AccountSlot slot = slots[slotIndex];
            slot.Username = username ?? "";
            // The plain password goes through SetPassword rather than straight into
            // ProtectedPassword, so what is stored is whatever SetPassword produces.
            slot.SetPassword(password, null);
            // A null or empty line id becomes "line1", the same default Load uses.
            slot.LineId = string.IsNullOrEmpty(lineId) ? "line1" : lineId;
            slot.AutoLoginCharacterIndex = charIdx;
            slot.FenvotixAccount = fenvotixAccount;
            slot.Completed = completed;
            slot.AutoRelogin = autoRelogin;
            // The slot has already changed when Save runs, so a failed save throws to the caller
            // while memory holds the new values.
            Save();
        }
    }
}
