/*
 * Checks HexEncoder.ConvertToHex against known MD5 hex digests. Digest turns ASCII text into
 * bytes, pins them and hashes them with a fresh encoder. The tests compare its string with
 * expected values for short messages and for lengths around the 64-byte block size.
 */
using System.Text;
using Md5;
using Xunit;

namespace Tests
{
    public class HexEncoderTests
    {
        private static unsafe string Digest(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            // The array is pinned so its address stays valid while the encoder reads it; for the
            // empty string the pinned pointer is null and the length is zero, which the first
            // InlineData case covers.
            fixed (byte* input = bytes)
            {
                return new HexEncoder().ConvertToHex(input, (uint)bytes.Length);
            }
        }

        [Theory]
        [InlineData("", "d41d8cd98f00b204e9800998ecf8427e")]
        [InlineData("abc", "900150983cd24fb0d6963f7d28e17f72")]
        [InlineData("message digest", "f96b697d7cb7938d525a2f31aaf161d0")]
        [InlineData("abcdefghijklmnopqrstuvwxyz", "c3fcd3d76192e4007dfb496cca67e13b")]
        public void ConvertToHex_GivesPublishedDigests(string text, string expected)
        {
            Assert.Equal(expected, Digest(text));
        }

        [Fact]
        public void ConvertToHex_HandlesPaddingAndBlockBoundaries()
        {
            // 55 bytes: padding and count fit the last block; 56: padding spills into a new block;
            // 64: one whole block; 200: the whole-block loop, then bytes left pending.
            Assert.Equal("ef1772b6dff9a122358552954ad0df65", Digest(new string('a', 55)));
            Assert.Equal("3b0c8ac703f828b04c6c197006d17218", Digest(new string('a', 56)));
            Assert.Equal("014842d480b571495a4a0363793f7367", Digest(new string('a', 64)));
            Assert.Equal("887f30b43b2867f4a9accceee7d16e6c", Digest(new string('a', 200)));
        }
    }
}
