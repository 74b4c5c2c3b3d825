/*
 * Holds the result of checking listed client files against disk: how many records were checked and
 * which were missing or mismatched.
 */
using System.Collections.Generic;
using System.Globalization;

namespace PeldeVo.Core
{
    /// <summary>Outcome of <see cref="ClientFilesManifest.VerifyAgainstDisk"/>.</summary>
    public sealed class ClientFilesVerifyReport
    {
        public int Checked;
        public List<string> Missing = new List<string>();
        public List<string> Mismatched = new List<string>();

        /// <summary>True when no checked record was missing or mismatched.</summary>
        public bool Ok { get { return Missing.Count == 0 && Mismatched.Count == 0; } }

        /// <summary>
        /// For example, 120 checked, 2 missing and none mismatched give "checked=120 missing=2
        /// mismatched=0"; the invariant culture keeps the numbers free of locale formatting.
        /// </summary>
        public string Summary
        {
            get
            {
                return string.Format(CultureInfo.InvariantCulture, "checked={0} missing={1} mismatched={2}",
                    Checked, Missing.Count, Mismatched.Count);
            }
        }
    }
}
