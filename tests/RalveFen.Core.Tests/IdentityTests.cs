using RalveFen.Core.Identity;

namespace RalveFen.Core.Tests;

public class IdentityTests
{
    /// <summary>
    /// A Steam subject needs 17 digits, so the 16-digit one fails. Discord takes digits only,
    /// Google also allows hyphens but no spaces, and an unknown provider fails.
    /// </summary>
    [Theory]
    [InlineData("steam", "76561198000000000", true)]
    [InlineData("steam", "7656119800000000", false)]
    [InlineData("discord", "123456", true)]
    [InlineData("discord", "12a", false)]
    [InlineData("google", "abc-123", true)]
    [InlineData("google", "a b", false)]
    [InlineData("twitter", "1", false)]
    public void External_identity_subject_rules(string provider, string subject, bool valid) =>
        Assert.Equal(valid, ExternalIdentityKey.ValidSubject(provider, subject));

    [Fact]
    public void Additional_game_accounts_parse_and_format()
    {
        // Lines split on \r\n or \n, blank lines are skipped and fields are trimmed. A missing
        // second field becomes "", and Format then leaves out the separator.
        Assert.True(AdditionalGameAccounts.TryParse("Pilot_1 | ABC-9\r\n\n  second  ", out var entries));
        Assert.Equal(new AdditionalGameAccounts.Entry[] { new("Pilot_1", "ABC-9"), new("second", "") }, entries);
        Assert.Equal("Pilot_1 | ABC-9\nsecond", AdditionalGameAccounts.Format(entries));

        // Names that differ only in case, a second separator, or a space in a name make the whole
        // input fail.
        Assert.False(AdditionalGameAccounts.TryParse("pilot\nPILOT", out _));
        Assert.False(AdditionalGameAccounts.TryParse("a|b|c", out _));
        Assert.False(AdditionalGameAccounts.TryParse("zły gracz", out _));
    }

    [Fact]
    public void Profile_versions_order_per_component()
    {
        // Versions compare per component, so (3,1) and (2,4) are incomparable. Join takes each
        // maximum, and NextHub throws at long.MaxValue instead of wrapping.
        ProfileVersion a = new(3, 1), b = new(2, 4);

        Assert.True(a.Covers(new(2, 1)));
        Assert.False(a.Covers(b) || b.Covers(a));
        Assert.Equal(new ProfileVersion(3, 4), a.Join(b));
        Assert.Equal(new ProfileVersion(4, 1), a.NextHub());
        Assert.Throws<OverflowException>(() => new ProfileVersion(long.MaxValue, 0).NextHub());
        Assert.False(new ProfileVersion(-1, 0).Valid);
    }

    const string Epoch = "0123456789abcdef0123456789abcdef", OtherEpoch = "f123456789abcdef0123456789abcdef";

    static ForumRestrictions State(long banUntil, long ban, long posting, long change, string epoch = Epoch) => new()
    {
        Version = 1, BanUntil = banUntil, BanActive = true,
        Stamp = new() { Epoch = epoch, Generation = Epoch, Ban = ban, Posting = posting, Moderation = 1, Change = change }
    };

    /// <summary>
    /// BanUntil may change only with a higher Ban. Any counter rise needs a higher Change, and
    /// nothing may go back.
    /// </summary>
    [Theory]
    [InlineData(100, 3, 2, 5, true)]   // unchanged
    [InlineData(200, 4, 2, 6, true)]   // ban raised with a new until
    [InlineData(200, 3, 3, 6, false)]  // until changed without its counter
    [InlineData(100, 3, 3, 5, false)]  // counter raised under the same Change
    [InlineData(100, 2, 2, 6, false)]  // counter went back
    [InlineData(100, 3, 2, 4, false)]  // Change went back
    public void Restriction_stamps_follow_in_order(long banUntil, long ban, long posting, long change, bool follows) =>
        Assert.Equal(follows, State(banUntil, ban, posting, change).CanFollow(State(100, 3, 2, 5)));

    [Fact]
    public void Restriction_stamps_from_another_epoch_or_none()
    {
        var previous = State(100, 3, 2, 5);

        // A new epoch follows whatever its counters are. A state without a stamp does not follow,
        // and anything follows no previous state.
        Assert.True(State(50, 1, 1, 1, OtherEpoch).CanFollow(previous));
        Assert.False((previous with { Stamp = null }).CanFollow(previous));
        Assert.True(previous.CanFollow(null));
    }

    [Fact]
    public void Stored_restrictions_are_validated()
    {
        var state = State(100, 3, 2, 5);

        Assert.Equal(state, ForumRestrictions.ReadStored(ForumRestrictions.Serialize(state)));
        Assert.Null(ForumRestrictions.ReadStored(ForumRestrictions.Serialize(state with { BanUntil = 0 })));
        Assert.Null(ForumRestrictions.ReadStored(ForumRestrictions.Serialize(state with { Stamp = state.Stamp! with { Change = 2 } })));
        Assert.Null(ForumRestrictions.ReadStored("{\"Version\":1}"));
    }
}
