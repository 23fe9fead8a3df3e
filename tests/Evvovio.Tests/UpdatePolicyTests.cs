/*
 * Checks UpdatePolicy's signing, verification, required-update decision and field validation. The
 * policy is a ReleasePolicy record signed with an RSA key created once per test run. Verify
 * receives that key's public PEM and the fixed clock Now, so the time checks compare against one
 * instant for the whole run.
 */
using System.Security.Cryptography;
using Evvovio.Core;

namespace Evvovio.Tests;

public class UpdatePolicyTests
{
    static readonly RSA Key = RSA.Create(2048);
    static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    /// <summary>
    /// Issued an hour before Now and expiring a day after it, the base policy passes Verify. Each
    /// variant below moves one field out of bounds.
    /// </summary>
    static readonly ReleasePolicy Policy = new(3, "2.1.0", "2.0.0", false, "Update available", "https://downloads.example/downloads/EvvovioTransfer-2.1.0.exe",
        new string('c', 64), Now.AddHours(-1), Now.AddDays(1));

    [Fact]
    public void SignVerifyAndRequired()
    {
        var policy = UpdatePolicy.Verify(UpdatePolicy.Sign(Policy, Key), Key.ExportSubjectPublicKeyInfoPem(), Now);
        Assert.Equal(Policy, policy);
        // 1.9.9 counts as required and 2.0.0 does not, so the boundary sits at the policy's
        // "2.0.0". With Suspended set, even 2.1.0 is required.
        Assert.True(UpdatePolicy.Required(policy, new Version(1, 9, 9)));
        Assert.False(UpdatePolicy.Required(policy, new Version(2, 0, 0)));
        Assert.True(UpdatePolicy.Required(policy with { Suspended = true }, new Version(2, 1, 0)));
    }

    [Theory]
    [InlineData("tampered")]
    [InlineData("other key")]
    [InlineData("expired")]
    [InlineData("future")]
    [InlineData("too long")]
    [InlineData("oversized")]
    public void VerifyRefuses(string kind)
    {
        // "too long" keeps issuance an hour back but sets expiry three days out, and Verify
        // rejects that window while the base's 25-hour window passes. "oversized" pads Message to
        // 30000 characters.
        var policy = kind switch
        {
            "expired" => Policy with { IssuedUtc = Now.AddDays(-2), ExpiresUtc = Now.AddMinutes(-1) },
            "future" => Policy with { IssuedUtc = Now.AddMinutes(10) },
            "too long" => Policy with { ExpiresUtc = Now.AddDays(3) },
            "oversized" => Policy with { Message = new string('m', 30000) },
            _ => Policy
        };
        var signed = UpdatePolicy.Sign(policy, kind == "other key" ? RSA.Create(2048) : Key);
        // The payload is replaced by one from a validly signed revision 4 policy, while the rest
        // of the signed record from revision 3 stays, so signature and payload no longer belong
        // together.
        if (kind == "tampered") signed = signed with { Payload = UpdatePolicy.Sign(Policy with { Revision = 4 }, Key).Payload };
        Assert.Throws<InvalidDataException>(() => UpdatePolicy.Verify(signed, Key.ExportSubjectPublicKeyInfoPem(), Now));
        // With cached: true, the same expired policy is accepted and returned equal to what was
        // signed.
        if (kind == "expired") Assert.Equal(policy, UpdatePolicy.Verify(signed, Key.ExportSubjectPublicKeyInfoPem(), Now, cached: true));
    }

    [Theory]
    [InlineData("http://downloads.example/downloads/EvvovioTransfer-2.1.0.exe")]
    [InlineData("https://evil.example/downloads/EvvovioTransfer-2.1.0.exe")]
    [InlineData("https://downloads.example:8443/downloads/EvvovioTransfer-2.1.0.exe")]
    [InlineData("https://user@downloads.example/downloads/EvvovioTransfer-2.1.0.exe")]
    [InlineData("https://downloads.example/downloads/EvvovioTransfer-2.1.0.exe?x=1")]
    [InlineData("https://downloads.example/downloads/EvvovioTransfer-2.1.0.exe#x")]
    [InlineData("https://downloads.example/other/EvvovioTransfer-2.1.0.exe")]
    [InlineData("https://downloads.example/downloads/EvvovioTransfer-2.1.0.msi")]
    [InlineData("/downloads/EvvovioTransfer-2.1.0.exe")]
    public void ValidateRefusesUntrustedUrls(string url) =>
        Assert.Equal("Untrusted update URL", Assert.Throws<InvalidDataException>(() => UpdatePolicy.Validate(Policy with { DownloadUrl = url })).Message);

    [Theory]
    [InlineData("abc")]
    [InlineData("gggggggggggggggggggggggggggggggggggggggggggggggggggggggggggggggg")]
    public void ValidateRefusesBadHash(string hash) =>
        Assert.Equal("Invalid update hash", Assert.Throws<InvalidDataException>(() => UpdatePolicy.Validate(Policy with { Sha256 = hash })).Message);
}
