using System;
using System.Collections.Generic;

namespace PeldeVo.Core
{
    /// <summary>
    /// Options for <see cref="ClientFilesManifest.Build"/>. Paths and prefixes are given in the
    /// normalized lower-case form Build compares against.
    /// </summary>
    public sealed class ClientFilesOptions
    {
        public ClientFilesFormat Format = ClientFilesFormat.Text;
        /// <summary>
        /// The launcher that the built list must pin; the default matches the name every parsed list
        /// is checked for. Null builds a list without that pin.
        /// </summary>
        public string LauncherFileName = "peldevo.exe";
        /// <summary>Extra paths that become launch-class ('H') records.</summary>
        public HashSet<string> LaunchClassPaths = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>Extra path prefixes whose files become launch-class ('H') records.</summary>
        public List<string> LaunchClassPrefixes = new List<string>();
        /// <summary>Every *.exe and *.dll becomes a launch-class record.</summary>
        public bool ClassBinariesAsLaunch = true;
    }
}
