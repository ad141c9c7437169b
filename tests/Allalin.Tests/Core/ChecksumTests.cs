using System.Text;
using Allalin.Core;
using Xunit;

namespace Allalin.Tests.Core;

public class ChecksumTests
{
    [Theory]
    [InlineData(ChecksumAlgorithm.Crc32, "cbf43926")]
    [InlineData(ChecksumAlgorithm.Crc32C, "e3069283")]
    [InlineData(ChecksumAlgorithm.Md5, "25f9e794323b453885f5181f1b624d0b")]
    [InlineData(ChecksumAlgorithm.Sha256, "15e2b0d3c33891ebb0f1ef609ec419420c20e320ce94c65fbc8c3312448eb225")]
    public void Hashes_the_standard_check_string(ChecksumAlgorithm algorithm, string hex)
    {
        using var hasher = new ContentHasher([algorithm]);
        // Appended in two parts, so a running checksum has to carry over between them.
        hasher.Append("1234"u8);
        hasher.Append("56789"u8);

        var checksum = Assert.Single(hasher.Finish());

        Assert.Equal(ContentChecksum.TryFromHex(algorithm, hex), checksum);
    }

    [Fact]
    public async Task The_Dropbox_hash_of_a_stream_matches_the_one_computed_while_sending()
    {
        var content = Encoding.UTF8.GetBytes(new string('x', DropboxContentHash.BlockBytes + 10));
        using var hasher = new ContentHasher([ChecksumAlgorithm.DropboxContentHash]);
        hasher.Append(content);

        var streamed = await DropboxContentHash.OfAsync(new MemoryStream(content), TestContext.Current.CancellationToken);

        Assert.Equal(streamed, Assert.Single(hasher.Finish()).Hex, ignoreCase: true);
    }
}
