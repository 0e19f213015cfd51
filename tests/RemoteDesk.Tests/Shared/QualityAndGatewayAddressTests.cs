using RemoteDesk.Shared.Gateway;
using RemoteDesk.Shared.Session;
using Xunit;

namespace RemoteDesk.Tests.Shared;

/// <summary>
/// Covers quality-policy parsing, the quality-strategy wire form and gateway-address formatting,
/// parsing and recognition.
/// </summary>
public class QualityAndGatewayAddressTests
{
    [Fact]
    public void Quality_policy_picks_ramp_per_connection_kind()
    {
        // The JSON asks for a start scale of 60 and steps of 10 seconds, yet the strategy below
        // expects 50 and 8, so ForConnection does not pass these values through unchanged.
        var p = QualityPolicy.Parse("{\"internetMode\":\"ramp\",\"lanMode\":\"full\",\"startScale\":60,\"stepSeconds\":10,\"congestion\":false}");

        Assert.Equal(new QualityStrategy(true, 50, 8, false), p.ForConnection(lan: false));
        Assert.False(p.ForConnection(lan: true).Ramp);
    }

    /// <summary>
    /// Malformed JSON, a JSON null and an empty string must all give the default strategy rather
    /// than throw.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("null")]
    [InlineData("")]
    public void Quality_policy_falls_back_to_defaults(string json) =>
        Assert.Equal(QualityStrategy.Default, QualityPolicy.Parse(json).ForConnection(false));

    [Fact]
    public void Quality_strategy_wire_clamps_and_short_input_gives_default()
    {
        // Out-of-range values come back clamped after a round trip: a scale of 250 becomes 100 and
        // a step of 0 becomes 1.
        Assert.Equal(new QualityStrategy(true, 100, 1, false), QualityStrategy.Decode(new QualityStrategy(true, 250, 0, false).Encode()));
        Assert.Equal(QualityStrategy.Default, QualityStrategy.Decode(new byte[] { 1, 2 }));
    }

    [Fact]
    public void Gateway_address_formats_parses_and_normalizes()
    {
        var address = GatewayAddress.Format("123456", 12);

        Assert.True(GatewayAddress.TryParse(address, out var id, out var ext));
        Assert.Equal(("123456", 12), (id, ext));
        // A gateway address must never contain a dot, so it cannot be mistaken for an IP address.
        Assert.DoesNotContain('.', address);
        // Eastern digits and an underscore separator normalize to exactly what Format produces.
        Assert.Equal(address, GatewayAddress.Normalize("۱۲۳۴۵۶_۰۱۲"));
        Assert.Equal("192.168.1.5", GatewayAddress.Normalize("192.168.1.5"));
        Assert.Equal("123456789", GatewayAddress.Normalize("۱۲۳۴۵۶۷۸۹"));
    }

    /// <summary>
    /// Each case fails one rule: no extension, an extension of 0 or 10000, no id, a 13-digit id, or
    /// a non-digit in the id.
    /// </summary>
    [Theory]
    [InlineData("123456")]
    [InlineData("123456-0")]
    [InlineData("123456-10000")]
    [InlineData("-12")]
    [InlineData("1234567890123-1")]
    [InlineData("12a-1")]
    [InlineData(null)]
    public void Non_gateway_addresses_are_not_taken_for_one(string? s) =>
        Assert.False(GatewayAddress.IsGatewayAddress(s));
}
