using RemoteDesk.Client.Models;
using RemoteDesk.Client.Services;
using RemoteDesk.Shared;
using Xunit;

namespace RemoteDesk.Tests.Services;

public class AccessSecurityTests
{
    /// <summary>
    /// Settable clock, so challenge expiry and lockout can be tested without waiting.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = DateTimeOffset.UtcNow;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// This password passes ValidatePersistentPassword: eight or more characters with letters and
    /// digits.
    /// </summary>
    private static readonly AccessSettings Fixed = new() { FixedPasswordEnabled = true, FixedPassword = "Sun-flower42" };

    [Fact]
    public void RandomPassword_OpensUntilRegenerated()
    {
        var sec = new AccessSecurity(new AccessSettings());
        var old = sec.RandomPassword;
        Assert.Equal(8, old.Length);
        Assert.True(sec.IsPasswordValid(PasswordHasher.Hash(old)));
        Assert.False(sec.IsPasswordValid(PasswordHasher.Hash("wrong")));
        // A null hash is refused rather than thrown on.
        Assert.False(sec.IsPasswordValid(null));

        var now = sec.RegenerateRandom();
        Assert.Equal(now, sec.RandomPassword);
        Assert.False(sec.IsPasswordValid(PasswordHasher.Hash(old)));
        // The hash comparison ignores case, so a lower-cased hash still opens.
        Assert.True(sec.IsPasswordValid(PasswordHasher.Hash(now).ToLowerInvariant()));
    }

    [Fact]
    public void FixedPassword_CountsOnlyWhileEnabled()
    {
        var settings = new AccessSettings { FixedPassword = "Sun-flower42" };
        var sec = new AccessSecurity(settings);
        Assert.False(sec.IsPasswordValid(PasswordHasher.Hash("Sun-flower42")));
        settings.FixedPasswordEnabled = true;   // the UI edits the settings live
        Assert.True(sec.IsPasswordValid(PasswordHasher.Hash("Sun-flower42")));
    }

    [Fact]
    public void Challenge_IsSingleUsePerViewerAndExpires()
    {
        var clock = new Clock();
        var sec = new AccessSecurity(new AccessSettings(), clock);
        var nonce = sec.IssueChallenge("111");
        // A nonce is bound to the viewer it was issued to. A failed attempt by another viewer does
        // not use it up.
        Assert.False(sec.ConsumeChallenge("222", nonce));
        Assert.True(sec.ConsumeChallenge("111", nonce));
        Assert.False(sec.ConsumeChallenge("111", nonce));
        Assert.False(sec.ConsumeChallenge("111", "not-issued"));

        var late = sec.IssueChallenge("111");
        // Six minutes is past the challenge's lifetime.
        clock.Now += TimeSpan.FromMinutes(6);
        Assert.False(sec.ConsumeChallenge("111", late));
    }

    [Fact]
    public void Proof_AcceptsRightPasswordAndBinding_AndNamesTheHash()
    {
        var sec = new AccessSecurity(Fixed);
        var hash = PasswordHasher.Hash("Sun-flower42");
        // The proof binds the hash, the nonce and both ids. Changing any one of them must fail.
        var proof = PasswordHasher.ComputeProof(hash, "N1", "111", "999");

        Assert.True(sec.VerifyProof("N1", "111", "999", proof, out var secret));
        Assert.Equal(hash, secret);
        Assert.False(sec.VerifyProof("N1", "111", "888", proof, out _));   // another host
        Assert.False(sec.VerifyProof("N2", "111", "999", proof, out _));   // another nonce
        Assert.False(sec.VerifyProof("N1", "111", "999",
            PasswordHasher.ComputeProof(PasswordHasher.Hash("wrong"), "N1", "111", "999"), out secret));
        // secret is null whenever verification fails.
        Assert.Null(secret);
    }

    [Fact]
    public void LegacyHash_OnlyForRandomPassword_UnlessAllowedForAll()
    {
        var sec = new AccessSecurity(Fixed);
        // The random password's bare hash is accepted. The fixed password's bare hash is accepted
        // only after LegacyAllowedForAll is set. A wrong password is still refused.
        Assert.True(sec.IsLegacyHashAcceptable(PasswordHasher.Hash(sec.RandomPassword)));
        var fixedHash = PasswordHasher.Hash("Sun-flower42");
        Assert.False(sec.IsLegacyHashAcceptable(fixedHash));
        sec.LegacyAllowedForAll = true;
        Assert.True(sec.IsLegacyHashAcceptable(fixedHash));
        Assert.False(sec.IsLegacyHashAcceptable(PasswordHasher.Hash("wrong")));
    }

    [Fact]
    public void Lockout_AfterFiveFailures_PerViewer_ForTenMinutes()
    {
        var clock = new Clock();
        var sec = new AccessSecurity(new AccessSettings(), clock);
        // Four failures leave the viewer open and the fifth blocks it. Counts are kept per viewer
        // id.
        for (var i = 0; i < 4; i++) sec.RegisterFailure("111");
        Assert.False(sec.IsBlocked("111", out _));
        sec.RegisterSuccess("111");                 // success starts the count again
        for (var i = 0; i < 4; i++) sec.RegisterFailure("111");
        Assert.False(sec.IsBlocked("111", out _));
        sec.RegisterFailure("111");
        Assert.True(sec.IsBlocked("111", out var reason));
        Assert.NotEmpty(reason);
        Assert.False(sec.IsBlocked("222", out _));
        // Eleven minutes passes the ten-minute lockout.
        clock.Now += TimeSpan.FromMinutes(11);
        Assert.False(sec.IsBlocked("111", out _));
    }

    /// <summary>
    /// "abc12" fails on length (5). The eight-character letters-only and digits-only strings fail
    /// on mix. A null result means the password is accepted.
    /// </summary>
    [Theory]
    [InlineData("abc12", false)]
    [InlineData("abcdefgh", false)]
    [InlineData("12345678", false)]
    [InlineData("abcd1234", true)]
    public void PersistentPassword_NeedsLengthAndMix(string pw, bool ok)
        => Assert.Equal(ok, AccessSecurity.ValidatePersistentPassword(pw) == null);
}
