/*
 * Checks that an event survives a round trip through its URL-safe Base64 text form, and that
 * channel equality and hashing take both the name and the Global flag into account.
 */
using GarreDex.interfaces;
using Xunit;

namespace Tests.Events;

public class ATEventTests
{
    [Fact]
    public void Base64Url_RoundTrip_KeepsSenderAndChannel()
    {
        // The channel name mixes punctuation so the encoded text is not plain letters. The asserts
        // below then check that it contains no '+', '/' or '=' padding.
        var sent = new ATEvent { Channel = new ATEventChannel { Name = "product?update/>>", Global = true } };
        var text = sent.ToBase64UrlString();
        var received = ATEvent.FromBase64UrlString(text);

        Assert.DoesNotContain('+', text);
        Assert.DoesNotContain('/', text);
        Assert.DoesNotContain('=', text);
        // The event was built with only a channel, so PID, SN and User keep whatever the
        // constructor gives. They must still come back equal.
        Assert.Equal(sent.PID, received.PID);
        Assert.Equal(sent.SN, received.SN);
        Assert.Equal(sent.User, received.User);
        Assert.Equal(sent.Channel, received.Channel);
    }

    [Fact]
    public void ChannelEquality_CountsGlobal()
    {
        var global = new ATEventChannel { Name = "update", Global = true };

        Assert.Equal(global, new ATEventChannel { Name = "update", Global = true });
        Assert.Equal(global.GetHashCode(), new ATEventChannel { Name = "update", Global = true }.GetHashCode());
        Assert.NotEqual(global, new ATEventChannel { Name = "update", Global = false });
        Assert.NotEqual(global, new ATEventChannel { Name = "other", Global = true });
    }
}
