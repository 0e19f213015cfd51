using System.Security.Cryptography;
using RemoteDesk.Shared;
using Xunit;

namespace RemoteDesk.Tests.Shared;

/// <summary>Signature checks with a key pair the test makes; the program's own keys stay the maker's.</summary>
public class TrustTests
{
    /// <summary>
    /// One key pair is shared by every test in the class; PublicKey is its exported public half.
    /// </summary>
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly string PublicKey = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());

    [Fact]
    public void Update_manifest_signed_with_the_key_yields_its_hashes_and_notes()
    {
        var body = UpdateManifest.Sign(new[] { "2.1.0", "sha256:PeldeNor.exe=ab12", "note:نسخه\tتازه" }, Key);

        // Verifying after switching to CRLF line endings shows the signature ignores line-ending
        // style; the error text becomes the assertion message.
        Assert.True(UpdateManifest.Verify(body.Replace("\n", "\r\n"), PublicKey, out var hashes, out var error), error);
        // Hash keys are looked up by lower-cased file name, and hash values come back upper-cased.
        Assert.Equal("AB12", hashes["peldenor.exe"]);
        // The tab inside the note is dropped when notes are read back.
        Assert.Equal(new[] { "نسخهتازه" }, UpdateManifest.ReadNotes(body));
    }

    [Theory]
    [InlineData("tampered")]
    [InlineData("appended")]
    [InlineData("unsigned")]
    [InlineData("otherkey")]
    public void Update_manifest_is_refused_when_not_signed_as_it_stands(string fault)
    {
        var body = UpdateManifest.Sign(new[] { "2.1.0", "sha256:PeldeNor.exe=AB12" }, Key);
        var key = PublicKey;
        // The four faults are a changed hash, a line added after signing, a body with no
        // signature, and a correct signature checked against a different key.
        switch (fault)
        {
            case "tampered": body = body.Replace("AB12", "CD34"); break;
            case "appended": body += "sha256:evil.dll=00\n"; break;
            case "unsigned": body = "2.1.0\nsha256:PeldeNor.exe=AB12\n"; break;
            case "otherkey": key = Convert.ToBase64String(ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportSubjectPublicKeyInfo()); break;
        }

        Assert.False(UpdateManifest.Verify(body, key, out var hashes, out var error));
        // On refusal no hashes are returned at all, not the ones that happened to parse.
        Assert.Empty(hashes);
        Assert.NotEmpty(error);
    }

    [Fact]
    public void Gateway_policy_round_trips_and_matches_its_key()
    {
        var policy = new GatewayPolicy { GatewayDeviceId = "123456", CompanyId = 7, Force = 1, ExpiresAt = DateTime.UtcNow.AddDays(1), KeyHash = "ABCD" };

        Assert.True(GatewayPolicy.Verify(policy.Sign(Key), PublicKey, out var back, out var error), error);
        Assert.Equal(("123456", 7, 1), (back.GatewayDeviceId, back.CompanyId, back.Force));
        // Key matching ignores surrounding spaces and letter case.
        Assert.True(back.MatchesKey(" abcd "));
        Assert.False(back.MatchesKey("ef01"));
    }

    [Fact]
    public void Gateway_policy_is_refused_when_expired_or_altered()
    {
        var expired = new GatewayPolicy { GatewayDeviceId = "1", ExpiresAt = DateTime.UtcNow.AddMinutes(-1) }.Sign(Key);
        // The signed text carries the device id as "gw=1", so this edit alters only the signed
        // content.
        var altered = new GatewayPolicy { GatewayDeviceId = "1", ExpiresAt = DateTime.UtcNow.AddDays(1) }.Sign(Key).Replace("gw=1", "gw=2");

        Assert.False(GatewayPolicy.Verify(expired, PublicKey, out _, out var e1));
        Assert.False(GatewayPolicy.Verify(altered, PublicKey, out _, out var e2));
        // Expiry and tampering must be reported with different errors.
        Assert.NotEqual(e1, e2);
    }

    [Fact]
    public void Password_proof_binds_nonce_viewer_and_host()
    {
        var hash = PasswordHasher.Hash("secret");
        var proof = PasswordHasher.ComputeProof(hash, "n1", "viewer", "host");
        var field = PasswordHasher.FormatProof("n1", proof);

        Assert.True(PasswordHasher.TryParseProof(field, out var nonce, out var parsed));
        Assert.Equal("n1", nonce);
        // Proof comparison tolerates lower-cased hex, both in the proof itself and in the hash it
        // is built from.
        Assert.True(PasswordHasher.ProofEquals(parsed.ToLowerInvariant(), PasswordHasher.ComputeProof(hash.ToLowerInvariant(), "n1", "viewer", "host")));
        // Changing either the nonce or the host id must give a proof that no longer matches.
        Assert.False(PasswordHasher.ProofEquals(parsed, PasswordHasher.ComputeProof(hash, "n2", "viewer", "host")));
        Assert.False(PasswordHasher.ProofEquals(parsed, PasswordHasher.ComputeProof(hash, "n1", "viewer", "other")));
    }

    /// <summary>
    /// In order: a null field, the cr1 prefix, a missing proof, an empty nonce, and an empty proof.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("cr1:n:p")]
    [InlineData("cr2:nonce")]
    [InlineData("cr2::proof")]
    [InlineData("cr2:nonce:")]
    public void Malformed_proof_fields_do_not_parse(string? field) =>
        Assert.False(PasswordHasher.TryParseProof(field, out _, out _));
}
