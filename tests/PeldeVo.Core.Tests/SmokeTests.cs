using System.IO;
using PeldeVo.Core;
using PeldeVo.Publish;
using Xunit;

namespace PeldeVo.Core.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void SignedBytesVerify()
        {
            byte[] data = { 1, 2, 3 };
            SignatureVerifier.VerifyDetached(data, Publisher.SignBytes(RsaKeyDomain.Lines, data), RsaKeyDomain.Lines);
            Assert.ThrowsAny<System.Exception>(() => SignatureVerifier.VerifyDetached(data, Publisher.SignBytes(RsaKeyDomain.Update, data), RsaKeyDomain.Lines));
        }
    }
}
