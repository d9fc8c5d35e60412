/*
 * Tests Ed25519.Verify against the first two RFC 8032 test vectors and against altered inputs that
 * must be rejected.
 */
using System;
using Xunit;

namespace Zalbevel.Tests
{
    public class Ed25519Tests
    {
        /// <summary>
        /// Parses two hex digits per byte; an odd trailing digit is dropped.
        /// </summary>
        static byte[] Hex(string s)
        {
            var b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
            return b;
        }

        // RFC 8032, section 7.1, tests 1 and 2.
        const string Pub1 = "d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a";
        const string Sig1 = "e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b";
        const string Pub2 = "3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c";
        const string Sig2 = "92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00";

        [Fact]
        public void TheRfcVectorsVerify()
        {
            // Test 1 signs an empty message, test 2 a one-byte message.
            Assert.True(Ed25519.Verify(Hex(Sig1), new byte[0], Hex(Pub1)));
            Assert.True(Ed25519.Verify(Hex(Sig2), Hex("72"), Hex(Pub2)));
        }

        [Fact]
        public void AChangedMessageSignatureOrKeyFails()
        {
            // A changed message byte, one flipped signature bit, and the other vector's public key
            // must each fail.
            Assert.False(Ed25519.Verify(Hex(Sig2), Hex("73"), Hex(Pub2)));
            var sig = Hex(Sig2); sig[5] ^= 1;
            Assert.False(Ed25519.Verify(sig, Hex("72"), Hex(Pub2)));
            Assert.False(Ed25519.Verify(Hex(Sig2), Hex("72"), Hex(Pub1)));
        }
    }
}
