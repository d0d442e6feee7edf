/*
 * Checks update decisions without a network: UpdateCheck.Evaluate gets a manifest string and the
 * running version "1.2.0+abc1234", and ManifestSignature.Verify gets manifest bytes with a
 * signature that cannot match them.
 */
using System.Security.Cryptography;
using System.Text;
using RalsaTia.Core.Updates;
using Xunit;

namespace RalsaTia.Tests;

public class UpdatesTests
{
    static string Manifest(string version, string commit, string url) =>
        $$"""{"programs": {"RalsaTia": {"version": "{{version}}", "commit": "{{commit}}", "files": {"exe": {"url": "{{url}}", "sha256": "{{new string('A', 64)}}", "size": 5} } } } }""";

    /// <summary>
    /// Traced against 1.2.0+abc1234: 1.3.0 is newer and labelled by version; same version with
    /// commit def5678 is labelled with the commit in brackets; abc1234ff, starting with the running
    /// commit, counts as the same; 1.1.9 is older; an http URL is refused even for a newer version.
    /// </summary>
    [Theory]
    [InlineData("1.3.0", "abc1234", "https://updates.example/r.exe", "1.3.0")]
    [InlineData("1.2.0", "def5678", "https://updates.example/r.exe", "1.2.0 (def5678)")]
    [InlineData("1.2.0", "abc1234ff", "https://updates.example/r.exe", null)]
    [InlineData("1.1.9", "def5678", "https://updates.example/r.exe", null)]
    [InlineData("1.3.0", "def5678", "http://updates.example/r.exe", null)]
    public void UpdateIsOfferedForNewerVersionOrOtherCommitOverHttpsOnly(string version, string commit, string url, string? label)
    {
        var offer = UpdateCheck.Evaluate(Manifest(version, commit, url), "1.2.0+abc1234");
        Assert.Equal(label, offer?.Label);
    }

    [Fact]
    public void ManifestSignatureThatDoesNotMatchIsRefused()
    {
        // A well-formed DER ECDSA signature (SEQUENCE of two positive 32-byte INTEGERs) with random values.
        byte[] Int() { var b = RandomNumberGenerator.GetBytes(32); b[0] = (byte)(b[0] & 0x7F | 0x01); return [0x02, 0x20, .. b]; }
        // 0x44 is 68, the length of two INTEGERs of 2 header bytes plus 32 value bytes each.
        var sig = Convert.ToBase64String([0x30, 0x44, .. Int(), .. Int()]);
        Assert.False(ManifestSignature.Verify(Encoding.UTF8.GetBytes(Manifest("9.9", "", "https://x.example/r.exe")), sig));
    }
}
