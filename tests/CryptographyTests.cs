/*
 * Checks that a Cryptography keyed with a passphrase of Czech letters decodes its own encoded
 * output back to the original string.
 */
using Cyvavo.InstallerCustomAction.Helpers;
using Xunit;

namespace Cyvavo.InstallerCustomAction.Tests
{
    public class CryptographyTests
    {
        [Fact]
        public void AKeyWithCzechLettersEncodesAndDecodes()
        {
            using (Cryptography cryptography = new Cryptography("žluťoučký kůň"))
            {
                Assert.Equal("heslo", cryptography.DecodeToString(cryptography.EncodeToString("heslo")));
            }
        }
    }
}
