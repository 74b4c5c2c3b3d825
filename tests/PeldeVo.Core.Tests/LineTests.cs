/*
 * Tests the line layer. This covers LineManifest parsing with its defaults and fallbacks,
 * launch_lines.json overrides, per-line WebSocket URLs, caps and weights. It also covers
 * LinePicker's TCP probes and its choice of line, and the counts kept by LineUsage and checked by
 * LineQuota. Most picks are built from Probes and Eps: a latency of -1 means offline, and each
 * endpoint's host is "h-" plus its id, so host-keyed weights can be reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using PeldeVo.Core;
using PeldeVo.Publish;
using Xunit;

namespace PeldeVo.Core.Tests
{
    /// <summary>Line manifest, launch lines, TCP probes, line picking, quotas and usage counts.</summary>
    public class LineTests
    {
        /// <summary>Signed lines.json plus launch_lines.json, real probes, then the pick: the live line wins.</summary>
        [Fact]
        public async Task SignedManifestProbedAndPicked()
        {
            // One loopback listener gives an open port; FreePort gives a port that was bound and
            // released, so nothing answers there.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closed = FreePort();
            string launchLines = Path.GetTempFileName();
            try
            {
                int open = ((IPEndPoint)listener.LocalEndpoint).Port;
                // Both manifest lines point at the dead port, one in host:port form and one as an
                // object.
                byte[] json = Encoding.UTF8.GetBytes("{\"version\":3,\"wsUrl\":\"wss://gw.example/ws\",\"endpoints\":{\"line1\":\"127.0.0.1:" + closed + "\",\"line2\":{\"host\":\"127.0.0.1\",\"port\":" + closed + "}}}");
                // Parsing checks the bytes against a signature made in the Lines key domain.
                LineManifest m = LineManifest.ParseAndVerify(json, Publisher.SignBytes(RsaKeyDomain.Lines, json));
                // LINE2 matches line2 without regard to case and moves it to the live port; the
                // pick keeps LINE2's spelling as the id.
                File.WriteAllText(launchLines, "{\"LINE2\":\"127.0.0.1:" + open + "\"}", Encoding.UTF8);
                m.LoadLaunchLinesJson(launchLines);

                // The probing order is fixed by id, ignoring case.
                var endpoints = m.Endpoints.Values.OrderBy(e => e.LineId, StringComparer.OrdinalIgnoreCase).ToList();
                var probes = await LinePicker.ProbeAllAsync(endpoints, 2000);
                // With auto and empty usage, only LINE2 is online, so it wins outright and is no
                // failover.
                LinePickResult pick = LinePicker.SelectBestLine("auto", m, new LineUsage(), probes, endpoints);

                Assert.Equal(3, m.Version);
                Assert.False(probes["line1"].IsOnline);
                Assert.Equal("LINE2", pick.SelectedLineId);
                Assert.False(pick.IsFailover);
                // Neither line has its own wsUrl, so the manifest-wide one applies.
                Assert.Equal("wss://gw.example/ws", m.GetEffectiveWsUrl(pick.SelectedLineId));
                // The same bytes signed in the Update domain are rejected, so a signature from one
                // domain does not pass for another.
                Assert.ThrowsAny<Exception>(() => LineManifest.ParseAndVerify(json, Publisher.SignBytes(RsaKeyDomain.Update, json)));
            }
            finally
            {
                listener.Stop();
                File.Delete(launchLines);
            }
        }

        /// <summary>Object and "host:port" endpoints, port fallback and display-name order name → displayName → key.</summary>
        [Theory]
        [InlineData("{\"host\":\"h\",\"port\":2000,\"name\":\"N\",\"displayName\":\"D\",\"wsUrl\":\" wss://x/ws \"}", "h", 2000, "N", "wss://x/ws")]
        [InlineData("{\"host\":\"h\",\"port\":-5,\"displayName\":\"D\"}", "h", 1973, "D", "")]
        [InlineData("{\"host\":\"h\"}", "h", 1973, "k", "")]
        [InlineData("\"h:2001\"", "h", 2001, "k", "")]
        [InlineData("\"h\"", "h", 1973, "k", "")]
        [InlineData("\"h:x\"", "h:x", 1973, "k", "")]
        public void FromJsonReadsEndpoint(string endpoint, string host, int port, string name, string ws)
        {
            // maxClients 0 falls back to 10 and maxExtraMs -1 to 60. The nohost entry has no host
            // and is dropped, leaving only k. A port of -5, a missing port and a non-numeric port
            // all become 1973, and h:x keeps its whole text as the host.
            LineManifest m = LineManifest.FromJson("{\"maxClients\":0,\"maxExtraMs\":-1,\"endpoints\":{\"k\":" + endpoint + ",\"nohost\":{\"port\":5}}}");

            LineEndpoint ep = Assert.Single(m.Endpoints.Values);
            Assert.Equal(("k", host, port, name, ws), (ep.LineId, ep.Host, ep.Port, ep.DisplayName, ep.WsUrl));
            Assert.Equal((10, 60), (m.MaxClients, m.MaxExtraMs));
        }

        /// <summary>Nothing usable gives the default line; a manifest-wide wsUrl already given is kept.</summary>
        [Theory]
        [InlineData("", "wss://game-portal.example/ws")]
        [InlineData("{}", "wss://game-portal.example/ws")]
        [InlineData("{\"endpoints\":{\"a\":{\"port\":5},\"b\":\"\"}}", "wss://game-portal.example/ws")]
        [InlineData("{\"wsUrl\":\" wss://own/ws \"}", "wss://own/ws")]
        public void FromJsonFallsBackToDefaultLine(string json, string ws)
        {
            // Empty text, an empty object, and endpoints that lack a host or are empty all end
            // with the single default line1 on port 1973.
            LineManifest m = LineManifest.FromJson(json);

            LineEndpoint ep = Assert.Single(m.Endpoints.Values);
            Assert.Equal(("line1", "game.game-portal.example", 1973, "港澳台專線（主線路）"), (ep.LineId, ep.Host, ep.Port, ep.DisplayName));
            // A manifest-wide wsUrl given in the input is trimmed and kept; otherwise the default
            // one is set.
            Assert.Equal(ws, m.WsUrl);
        }

        /// <summary>launch_lines.json replaces endpoints by id regardless of case and adds new ones; a missing file changes nothing.</summary>
        [Fact]
        public void LaunchLinesReplaceAndAdd()
        {
            LineManifest m = LineManifest.FromJson("{\"endpoints\":{\"line2\":{\"host\":\"old\",\"port\":1}}}");
            string path = Path.GetTempFileName();
            try
            {
                // Line1 is added, since the manifest has none, and shows the default line's
                // display name. LINE2 replaces line2 with host new, port 1973 and its key as
                // display name. The number 5 becomes a host, and the empty e is skipped.
                File.WriteAllText(path, "{\"Line1\":\"1.2.3.4:2000\",\"LINE2\":\"new\",\"n\":5,\"e\":\"\"}", Encoding.UTF8);
                m.LoadLaunchLinesJson(path);
                // A missing file and a null path are both ignored.
                m.LoadLaunchLinesJson(path + ".missing");
                m.LoadLaunchLinesJson(null);
            }
            finally
            {
                File.Delete(path);
            }

            // Three endpoints remain: line1, line2 and n.
            Assert.Equal(3, m.Endpoints.Count);
            Assert.Equal(("1.2.3.4", 2000, "港澳台專線（主線路）"), (m.Endpoints["line1"].Host, m.Endpoints["line1"].Port, m.Endpoints["line1"].DisplayName));
            Assert.Equal(("new", 1973, "LINE2"), (m.Endpoints["line2"].Host, m.Endpoints["line2"].Port, m.Endpoints["line2"].DisplayName));
            Assert.Equal("5", m.Endpoints["n"].Host);
        }

        /// <summary>WS URL order: the line's own, then the manifest's, then empty; always trimmed.</summary>
        [Theory]
        [InlineData("A", "wss://all/ws", "wss://a/ws")]
        [InlineData("b", "wss://all/ws", "wss://all/ws")]
        [InlineData(null, " wss://all/ws ", "wss://all/ws")]
        [InlineData("zz", "", "")]
        [InlineData("b", null, "")]
        public void EffectiveWsUrlOrder(string lineId, string manifestWs, string expected)
        {
            LineManifest m = LineManifest.FromJson("{\"endpoints\":{\"a\":{\"host\":\"h\",\"wsUrl\":\" wss://a/ws \"},\"b\":\"h\"}}");
            // Line ids match regardless of case; a null id goes straight to the manifest URL, and
            // a null manifest URL gives empty rather than null.
            m.WsUrl = manifestWs;

            Assert.Equal(expected, m.GetEffectiveWsUrl(lineId));
        }

        /// <summary>Per-line caps apply only when positive, else MaxClients, else 10.</summary>
        [Theory]
        [InlineData("A", 4, 3)]
        [InlineData("b", 4, 4)]
        [InlineData("c", 4, 4)]
        [InlineData("zz", 4, 4)]
        [InlineData("zz", 0, 10)]
        public void PerPcCap(string lineId, int maxClients, int expected)
        {
            LineManifest m = LineManifest.FromJson("{\"perPcCaps\":{\"a\":3,\"b\":0,\"c\":\"x\"}}");
            // a uses its own cap of 3; b's zero and c's non-number fall back to MaxClients 4, as
            // does an unknown id; with MaxClients 0 the result is 10.
            m.MaxClients = maxClients;

            Assert.Equal(expected, m.GetPerPcCap(lineId));
        }

        /// <summary>Weight by line id, then by host, then 30; negatives ignored, zero kept.</summary>
        [Theory]
        [InlineData("LINE1", null, 10.5)]
        [InlineData("x", "gw.host", 5)]
        [InlineData("neg", null, 30)]
        [InlineData("neg", "gw.host", 5)]
        [InlineData("zero", "gw.host", 0)]
        [InlineData("x", "neghost", 30)]
        public void Weight(string lineId, string host, double expected)
        {
            // line1 matches LINE1 ignoring case, neg and neghost are negative and skipped, and bad
            // is not a number. zero's own 0 beats gw.host's 5, so the id is looked up first and
            // zero counts as a weight.
            LineManifest m = LineManifest.FromJson("{\"weights\":{\"line1\":10.5,\"gw.host\":5,\"neg\":-1,\"zero\":0,\"neghost\":-2,\"bad\":\"x\"}}");

            Assert.Equal(expected, m.GetWeight(lineId, host));
        }

        /// <summary>A listening port is online with latency ≥ 1; a closed port and a bad target are offline with a message.</summary>
        [Fact]
        public async Task ProbeOnlineAndOffline()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                // Even on loopback the reported latency is at least 1 ms.
                var on = await LinePicker.ProbeLatencyMsAsync("a", "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, 2000);
                Assert.True(on.IsOnline);
                Assert.True(on.LatencyMs >= 1);
            }
            finally
            {
                listener.Stop();
            }

            // A port with no listener gives offline, latency -1 and a non-empty error message.
            var off = await LinePicker.ProbeLatencyMsAsync("b", "127.0.0.1", FreePort(), 2000);
            Assert.False(off.IsOnline);
            Assert.Equal(-1, off.LatencyMs);
            Assert.False(string.IsNullOrEmpty(off.ErrorMessage));
            // A blank host is refused with a fixed message; this call leaves the timeout at its
            // default.
            Assert.Equal("Invalid host or port", (await LinePicker.ProbeLatencyMsAsync("c", " ", 1973)).ErrorMessage);
        }

        /// <summary>A manual line online and under its cap is kept even when another scores better; "auto", "自動" or an unknown id picks by score.</summary>
        [Theory]
        [InlineData("B", "b")]
        [InlineData("auto", "a")]
        [InlineData("自動", "a")]
        [InlineData("zz", "a")]
        public void ManualLineKept(string preferred, string expected)
        {
            // With no manifest and no usage, B matches b ignoring case and stays picked at 90 ms
            // over a at 10 ms; the other three names choose by score, so a.
            LinePickResult r = LinePicker.SelectBestLine(preferred, null, null, Probes(("a", 10), ("b", 90)), Eps("a", "b"));

            Assert.Equal(expected, r.SelectedLineId);
            Assert.False(r.IsFailover);
        }

        /// <summary>A manual line that is full or offline fails over to the best other line and says why.</summary>
        [Theory]
        [InlineData(2, 40, "已達單機上限 (2)")]
        [InlineData(0, -1, "離線或無回應")]
        public void ManualLineFullOrOfflineFailsOver(int bClients, int bLatency, string why)
        {
            LineManifest m = LineManifest.FromJson("{\"perPcCaps\":{\"b\":2},\"endpoints\":{\"a\":\"h\",\"b\":\"h\",\"c\":\"h\"}}");
            var usage = new LineUsage();
            // b's cap is 2, so two clients make it full although it answers at 40 ms; zero clients
            // with latency -1 make it offline. Either way c at 50 ms beats a at 80 ms.
            usage.SetCount("b", bClients);

            LinePickResult r = LinePicker.SelectBestLine("b", m, usage, Probes(("a", 80), ("b", bLatency), ("c", 50)), Eps("a", "b", "c"));

            Assert.Equal("c", r.SelectedLineId);
            Assert.True(r.IsFailover);
            Assert.Contains(why, r.Reason);
        }

        /// <summary>With no line online and under its cap, the first endpoint is taken as a failover.</summary>
        [Fact]
        public void NothingHealthyTakesFirstEndpoint()
        {
            var usage = new LineUsage();
            // With no manifest the cap is 10, so a at 10 clients is full; b is offline and c has
            // no probe, so no line qualifies and c, first in list order, is taken.
            usage.SetCount("a", 10);

            LinePickResult r = LinePicker.SelectBestLine(null, null, usage, Probes(("a", 5), ("b", -1)), Eps("c", "a", "b"));

            Assert.Equal("c", r.SelectedLineId);
            Assert.True(r.IsFailover);
            // An empty endpoint list cannot yield a line and throws.
            Assert.Throws<ArgumentException>(() => LinePicker.SelectBestLine(null, null, null, null, new List<LineEndpoint>()));
        }

        /// <summary>Score = latency + clients × 40 / max(1, weight); equal scores go to the lower id.</summary>
        [Theory]
        [InlineData("", 54, "b")]
        [InlineData("\"a\":120", 51, "a")]
        [InlineData("\"a\":0", 170, "b")]
        [InlineData("\"h-a\":40", 53, "a")]
        public void WeightedScore(string weights, double scoreA, string expected)
        {
            LineManifest m = LineManifest.FromJson("{\"weights\":{" + weights + "}}");
            var usage = new LineUsage();
            // a runs at 50 ms with 3 clients, b at 53 ms with none. The default weight 30 gives a
            // 50 + 3×40/30 = 54, so b wins. A weight of 120 gives 51, so a wins. A weight of 0 is
            // raised to 1, giving 170. A host weight of 40 on h-a gives 53, tying b, and a wins on
            // the lower id although b is listed first.
            usage.SetCount("a", 3);

            LinePickResult r = LinePicker.SelectBestLine(null, m, usage, Probes(("a", 50), ("b", 53)), Eps("b", "a"));

            Assert.Equal(scoreA, r.Scores["a"], 3);
            Assert.Equal(expected, r.SelectedLineId);
        }

        /// <summary>The sticky line stays while its score is within MaxExtraMs of the best, and never when it is not healthy.</summary>
        [Theory]
        [InlineData(60, 110, "b")]
        [InlineData(60, 111, "a")]
        [InlineData(200, -1, "a")]
        public void StickyWithinMaxExtraMs(int maxExtraMs, int bLatency, string expected)
        {
            LineManifest m = LineManifest.FromJson("{\"maxExtraMs\":" + maxExtraMs + "}");

            // The sticky id B matches b ignoring case. With a at 50 ms and a 60 ms margin, b stays
            // up to 110 and loses at 111. Offline, it never stays, whatever the margin.
            LinePickResult r = LinePicker.SelectBestLine(null, m, null, Probes(("a", 50), ("b", bLatency)), Eps("a", "b"), "B");

            Assert.Equal(expected, r.SelectedLineId);
        }

        /// <summary>Full means count ≥ cap; remaining capacity never drops below zero; no manifest means never full.</summary>
        [Theory]
        [InlineData(1, false, 1)]
        [InlineData(2, true, 0)]
        [InlineData(5, true, 0)]
        public void Quota(int clients, bool full, int remaining)
        {
            LineManifest m = LineManifest.FromJson("{\"perPcCaps\":{\"a\":2}}");
            var usage = new LineUsage();
            // Usage is set as A but read as a, so keys ignore case. With a cap of 2, 1 client
            // leaves 1, 2 fill it, and 5 still report 0 remaining. Without a manifest the line is
            // never full and remaining is 10 whatever the count.
            usage.SetCount("A", clients);

            Assert.Equal(full, LineQuota.IsLineFull("a", m, usage));
            Assert.Equal(remaining, LineQuota.RemainingCapacity("a", m, usage));
            Assert.False(LineQuota.IsLineFull("a", null, usage));
            Assert.Equal(10, LineQuota.RemainingCapacity("a", null, usage));
        }

        /// <summary>Usage keys ignore case and counts never go below zero.</summary>
        [Fact]
        public void UsageCounts()
        {
            var u = new LineUsage();
            // Line1 and LINE1 add to one count of 2. Decrementing unseen line2 creates no entry,
            // and -4 followed by a decrement leaves line3 at 0, so Total stays 2.
            u.Increment("Line1");
            u.Increment("LINE1");
            u.Decrement("line2");
            u.SetCount("line3", -4);
            u.Decrement("line3");

            Assert.Equal(2, u.GetCount("line1"));
            Assert.Equal(0, u.GetCount("line3"));
            Assert.Equal(2, u.Total);
            Assert.False(u.ToDictionary().ContainsKey("line2"));
            u.Decrement("line1");
            Assert.Equal(1, u.GetCount("LiNe1"));
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose a free port; stopping right away leaves it closed
        /// for the probe.
        /// </summary>
        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Online probes for the given latencies; -1 marks a line offline.</summary>
        private static Dictionary<string, LineProbeResult> Probes(params (string Id, int Ms)[] lines)
        {
            // Keyed without regard to case, so mixed-case ids in a test still find their probe.
            return lines.ToDictionary(
                l => l.Id,
                l => new LineProbeResult { LineId = l.Id, IsOnline = l.Ms >= 0, LatencyMs = l.Ms },
                StringComparer.OrdinalIgnoreCase);
        }

        private static List<LineEndpoint> Eps(params string[] ids)
        {
            // Each host is h- plus the id, which host-keyed weights such as h-a rely on.
            return ids.Select(id => new LineEndpoint(id, "h-" + id)).ToList();
        }
    }
}
