/*
 * Checks the RSA signature rules. Each key domain signs only its own documents, and
 * LauncherSelfCheck judges a launcher by its detached signature, pinned hash, cache marker and
 * optional Authenticode. SignatureVerifier.ReadBounded caps how many bytes of a file are read.
 * Publisher.Sign writes a .sig beside the signed file and returns its path, which LineManifest and
 * the self-check then read.
 */
using System.IO;
using System.Security.Cryptography;
using PeldeVo.Core;
using PeldeVo.Publish;
using Xunit;

namespace PeldeVo.Core.Tests
{
    public class SignatureTests
    {
        [Theory]
        [InlineData(RsaKeyDomain.Lines, true)]
        [InlineData(RsaKeyDomain.Update, false)]
        public void LinesJsonNeedsTheLinesKey(RsaKeyDomain signer, bool accepted)
        {
            using (var dir = new TempDir())
            {
                // Writes lines.json with version 3 and one hk endpoint on port 2001.
                string json = dir.Write("lines.json", "{\"version\":3,\"endpoints\":{\"hk\":{\"host\":\"hk.example\",\"port\":2001}}}");
                string sig = Publisher.Sign(signer, json);
                byte[] bytes = File.ReadAllBytes(json), sigBytes = File.ReadAllBytes(sig);
                // The file-path and in-memory APIs must agree: a Lines-key signature is accepted,
                // and an Update-key one raises CryptographicException.
                if (accepted)
                {
                    Assert.Equal(2001, LineManifest.LoadAndVerify(json, sig).Endpoints["hk"].Port);
                    Assert.Equal(3, LineManifest.ParseAndVerify(bytes, sigBytes).Version);
                }
                else
                {
                    Assert.Throws<CryptographicException>(() => LineManifest.LoadAndVerify(json, sig));
                    Assert.Throws<CryptographicException>(() => LineManifest.ParseAndVerify(bytes, sigBytes));
                }
            }
        }

        [Fact]
        public void SelfCheckPassesASignedPinnedLauncher()
        {
            using (var dir = new TempDir())
            {
                string exe = dir.Write("peldevo.exe", "launcher image");
                Publisher.Sign(RsaKeyDomain.Update, exe);
                // The pin is given in upper case and still matches.
                SelfCheckResult result = LauncherSelfCheck.Inspect(exe, new SelfCheckOptions
                {
                    Domain = RsaKeyDomain.Update,
                    ExpectedSha256 = FenvotixHash.FileHex(exe).ToUpperInvariant()
                });
                Assert.True(result.Passed, result.FailureReason);
                Assert.True(result.SignatureValid);
                // The file has no Authenticode signature, so the status is TrustENosignature; the
                // check still passes because Authenticode is not required here.
                Assert.Equal(LauncherSelfCheck.TrustENosignature, result.AuthenticodeStatus);
                // Describe ends with the verdict.
                Assert.EndsWith(" result=PASS", result.Describe());
            }
        }

        [Theory]
        [InlineData("marker", "found '._cache_peldevo.exe' next to the launcher")]
        [InlineData("nosig", "no detached self-signature 'peldevo.exe.sig'")]
        [InlineData("wrongkey", "self-signature rejected: ")]
        [InlineData("pin", "does not match the pinned " + Pin)]
        [InlineData("authenticode", "TRUST_E_NOSIGNATURE")]
        public void SelfCheckFailsWithTheReason(string fault, string reason)
        {
            using (var dir = new TempDir())
            {
                string exe = dir.Write("peldevo.exe", "launcher image");
                // The wrongkey case signs with the Lines key while the check expects the Update
                // key.
                Publisher.Sign(fault == "wrongkey" ? RsaKeyDomain.Lines : RsaKeyDomain.Update, exe);
                // The marker case puts ._cache_peldevo.exe beside the launcher, which must fail
                // the check and set InfectorMarkerPresent.
                if (fault == "marker") dir.Write("._cache_peldevo.exe", "x");
                if (fault == "nosig") File.Delete(exe + ".sig");
                // Only the pin case sets ExpectedSha256, and only the authenticode case requires
                // Authenticode.
                SelfCheckResult result = LauncherSelfCheck.Inspect(exe, new SelfCheckOptions
                {
                    Domain = RsaKeyDomain.Update,
                    ExpectedSha256 = fault == "pin" ? Pin : null,
                    RequireAuthenticode = fault == "authenticode"
                });
                Assert.False(result.Passed);
                Assert.Contains(reason, result.FailureReason);
                Assert.Equal(fault == "marker", result.InfectorMarkerPresent);
                // On failure, Describe repeats the reason after result=FAIL.
                Assert.EndsWith(" result=FAIL: " + result.FailureReason, result.Describe());
            }
        }

        /// <summary>
        /// The pin set in the pin case, which the failure reason must quote.
        /// </summary>
        private const string Pin = "0000000000000000000000000000000000000000000000000000000000000000";

        [Fact]
        public void ReadBoundedRefusesAFileOverItsCap()
        {
            using (var dir = new TempDir())
            {
                string file = dir.Write("doc", new byte[10]);
                // The cap is inclusive: a 10-byte file is read whole at cap 10 and refused with
                // InvalidDataException at cap 9.
                Assert.Equal(10, SignatureVerifier.ReadBounded(file, 10).Length);
                Assert.Throws<InvalidDataException>(() => SignatureVerifier.ReadBounded(file, 9));
            }
        }
    }
}
