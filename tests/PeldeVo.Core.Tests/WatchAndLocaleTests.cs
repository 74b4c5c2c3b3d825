/*
 * Unit tests for port discovery, dialog classification, locale-fix output and size texts, none of
 * which needs a server. The port tests build a client root in a TempDir with the endpoint files
 * that NetWatch.ResolveMonitoredPorts reads, and they compare sorted results because the returned
 * order is not asserted. The size and disk-space tests run their bodies under de-DE through
 * InGermanCulture, so any text formatted with the current culture would show a comma as decimal
 * separator and fail.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using PeldeVo.Core;
using Xunit;

namespace PeldeVo.Core.Tests
{
    /// <summary>Monitored ports, the plain-dialog rule, the locale-fix files and the disk-size texts.</summary>
    public class WatchAndLocaleTests
    {
        /// <summary>Ports from the baseline, extras, scripts/ws_endpoint.txt, lines.json and user/system.ini of a client root.</summary>
        [Fact]
        public void MonitoredPortsFromClientRoot()
        {
            using (var dir = new TempDir())
            {
                string root = dir.Root;
                Directory.CreateDirectory(Path.Combine(root, "scripts"));
                Directory.CreateDirectory(Path.Combine(root, "user"));
                // Comment and blank lines, the bare "tcp" and the non-URL are skipped and the URL
                // is trimmed, so only 7443 comes from this file; 1111 sits in a comment and is
                // absent from the result.
                File.WriteAllText(Path.Combine(root, "scripts", "ws_endpoint.txt"), "# wss://c.example:1111\n\n  wss://gw.example:7443/ws  \ntcp\nnot a url\n");
                // This file adds 9001 (wsUrl), 2100 (a host:port string), 2200 (port) and 9002 (a
                // nested wsUrl, even though it is http).
                File.WriteAllText(Path.Combine(root, "lines.json"), "{\"wsUrl\":\"wss://a.example:9001/ws\",\"endpoints\":{\"x\":\"h:2100\",\"y\":{\"host\":\"h\",\"port\":2200,\"wsUrl\":\"http://h:9002\"}}}");
                // Both ws_endpoint keys count, adding 9443 and 9444; the bare key without a value
                // adds nothing.
                File.WriteAllText(Path.Combine(root, "user", "system.ini"), "[net]\nws_endpoint = wss://ini.example:9443/ws\nws_endpoint_b=ws://ini.example:9444\nws_endpoint\n");

                // Of the extras, 5000 is kept, while 0 and 70000 fall outside 1..65535 and are
                // dropped.
                var fromFiles = NetWatch.ResolveMonitoredPorts(root, null, new[] { 5000, 0, 70000 });
                // A passed manifest replaces lines.json: 3300 appears and 2100, 2200, 9001 and
                // 9002 do not, while the ws_endpoint.txt and system.ini ports still count; 5000 is
                // absent because no extras are passed.
                var withManifest = NetWatch.ResolveMonitoredPorts(root, LineManifest.FromJson("{\"endpoints\":{\"z\":\"h:3300\"}}"));

                // 80, 443, 1973 and 8080 are the baseline and appear in every result.
                Assert.Equal(new[] { 80, 443, 1973, 2100, 2200, 5000, 7443, 8080, 9001, 9002, 9443, 9444 }, fromFiles.OrderBy(p => p));
                Assert.Equal(new[] { 80, 443, 1973, 3300, 7443, 8080, 9443, 9444 }, withManifest.OrderBy(p => p));
            }
        }

        /// <summary>Without a client root only the baseline and the passed manifest count; ports outside 1..65535 and "none" add nothing.</summary>
        [Theory]
        [InlineData("{\"wsUrl\":\"wss://gw.example:8443/ws\",\"endpoints\":{\"a\":\"h:2500\"}}", new[] { 80, 443, 1973, 2500, 8080, 8443 })]
        [InlineData("{\"endpoints\":{\"a\":{\"host\":\"h\",\"port\":70000,\"wsUrl\":\"none\"}}}", new[] { 80, 443, 1973, 8080 })]
        [InlineData(null, new[] { 80, 443, 1973, 8080 })]
        public void MonitoredPortsWithoutRoot(string manifest, int[] expected)
        {
            LineManifest m = manifest == null ? null : LineManifest.FromJson(manifest);

            Assert.Equal(expected, NetWatch.ResolveMonitoredPorts(null, m).OrderBy(p => p));
        }

        /// <summary>Only dialogs whose children are all Static or Button count as plain message boxes.</summary>
        [Theory]
        [InlineData(new[] { "Static", "Button" }, true)]
        [InlineData(new[] { "Button" }, true)]
        [InlineData(new[] { "Static", "Edit" }, false)]
        [InlineData(new[] { "static" }, false)]
        [InlineData(new string[0], false)]
        [InlineData(null, false)]
        public void PlainMessageBox(string[] classes, bool plain)
        {
            // Class names compare case-sensitively, so "static" fails, and an empty or null list
            // is not a plain box.
            Assert.Equal(plain, GameWatch.IsPlainMessageBox(classes));
        }

        /// <summary>ApplyLocale without running intl.cpl writes TW_Locale.xml (UTF-8, no BOM) that sets zh-TW for all accounts.</summary>
        [Fact]
        public void LocaleUnattendFile()
        {
            using (var dir = new TempDir())
            {
                string root = dir.Root;
                string staging = Path.Combine(root, "a", "b");

                // The staging folder a/b does not exist yet, so ApplyLocale creates it; it returns
                // null when intl.cpl is not run.
                Assert.Null(LocaleFix.ApplyLocale(staging, false));

                byte[] bytes = File.ReadAllBytes(Path.Combine(staging, "TW_Locale.xml"));
                Assert.Equal(LocaleFix.UnattendXmlContent, Encoding.UTF8.GetString(bytes));
                // A UTF-8 byte order mark starts with 0xEF, so any other first byte means none was
                // written.
                Assert.NotEqual(0xEF, bytes[0]);
                XNamespace gs = "urn:longhornGlobalizationUnattend";
                XDocument doc = XDocument.Parse(LocaleFix.UnattendXmlContent);
                Assert.Equal("zh-TW", (string)doc.Root.Element(gs + "SystemLocale").Attribute("Name"));
                XElement user = doc.Root.Element(gs + "UserList").Element(gs + "User");
                Assert.Equal(("Current", "true", "true"), ((string)user.Attribute("UserID"), (string)user.Attribute("CopySettingsToDefaultUserAcct"), (string)user.Attribute("CopySettingsToSystemAcct")));
                // WriteUnattendXml returns the full path of the file it writes.
                Assert.Equal(Path.Combine(staging, "TW_Locale.xml"), LocaleFix.WriteUnattendXml(staging));
            }
        }

        /// <summary>The DISM arguments to query or add the Traditional Chinese font capability.</summary>
        [Theory]
        [InlineData(true, "/Online /Get-CapabilityInfo /CapabilityName:Language.Fonts.Hant~~~und-HANT~0.0.1.0 /English")]
        [InlineData(false, "/Online /Add-Capability /CapabilityName:Language.Fonts.Hant~~~und-HANT~0.0.1.0 /NoRestart /English")]
        public void DismFontCommand(bool queryOnly, string expected)
        {
            Assert.Equal(expected, LocaleFix.BuildDismFontCommand(queryOnly));
        }

        /// <summary>Sizes use the largest 1024-based unit reached, in invariant culture; megabytes round up.</summary>
        [Theory]
        [InlineData(0L, "0 B", 0L)]
        [InlineData(-5L, "-5 B", 0L)]
        [InlineData(1023L, "1023 B", 1L)]
        [InlineData(1536L, "1.5 KB", 1L)]
        [InlineData(1048576L, "1.0 MB", 1L)]
        [InlineData(1048577L, "1.0 MB", 2L)]
        [InlineData(1073741824L, "1.00 GB", 1024L)]
        public void Sizes(long bytes, string human, long mb)
        {
            InGermanCulture(() =>
            {
                // Human uses the largest 1024-based unit reached: 1536 bytes is 1.5 KB, and
                // gigabytes get two decimals.
                Assert.Equal(human, UpdateSizes.Human(bytes));
                // Megabytes round up: 1048577 bytes is one byte over 1 MB and gives 2, while
                // 1073741824 gives exactly 1024; zero and negative sizes give 0.
                Assert.Equal(mb, UpdateSizes.MegabytesRoundedUp(bytes));
            });
        }

        /// <summary>The disk-space message names drive, purpose, required, margin, free and missing megabytes in invariant culture.</summary>
        [Theory]
        [InlineData(3670016L, 1048576L, "requires 3.5 MB (3670016 bytes = download + extraction staging + 1.5 MB safety margin) but only 1.0 MB (1048576 bytes) is free; free up at least 2.5 MB", 2621440L)]
        [InlineData(1048576L, 3670016L, "requires 1.0 MB (1048576 bytes = download + extraction staging + 1.5 MB safety margin) but only 3.5 MB (3670016 bytes) is free; free up at least 0.0 MB", 0L)]
        public void DiskSpaceMessage(long required, long available, string middle, long missing)
        {
            InGermanCulture(() =>
            {
                // The margin of 1572864 bytes is 1.5 MB. Required 3670016 (3.5 MB) against 1048576
                // (1.0 MB) free leaves 2621440 (2.5 MB) missing, and when free space exceeds the
                // requirement the missing amount is 0, not negative.
                var ex = new InsufficientDiskSpaceException("/mnt/c", required, available, 1572864L, "repair of version 2.0.0");

                Assert.Equal("not enough disk space on /mnt/c for the repair of version 2.0.0: " + middle + " and try again", ex.Message);
                Assert.Equal(missing, ex.MissingBytes);
                // The exception derives from UpdateException, so handlers for update failures also
                // catch it.
                Assert.IsAssignableFrom<UpdateException>(ex);
            });
        }

        private static void InGermanCulture(Action body)
        {
            CultureInfo saved = Thread.CurrentThread.CurrentCulture;
            // de-DE writes 1.5 as 1,5, so these tests catch any formatting that uses the current
            // culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                body();
            }
            finally
            {
                // The saved culture is restored in finally so that later tests on this thread keep
                // their own culture.
                Thread.CurrentThread.CurrentCulture = saved;
            }
        }
    }
}
