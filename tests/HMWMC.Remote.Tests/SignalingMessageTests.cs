/*
 * Sends messages through ToJson and FromJson and reads them back. A payload keeps each value, a
 * message created with no payload gives none, and text that is not a message parses to null.
 */
using HMWMC.Remote.Shared.DTOs;
using HMWMC.Remote.Shared.Messages;
using Xunit;

namespace HMWMC.Remote.Tests;

public class SignalingMessageTests
{
    [Fact]
    public void PayloadKeepsItsValuesThroughTheWire()
    {
        var sent = SignalingMessage.Create("file_transfer_start", null, new FileTransferSessionStartDto
        {
            TransferId = "t1",
            TopLevelEntries = ["folder", "a.txt"],
            Directories = ["folder", "folder/sub"],
            TotalFiles = 3,
            TotalBytes = 5_000_000_000
        });

        var received = SignalingMessage.FromJson(sent.ToJson());

        Assert.NotNull(received);
        Assert.Equal("file_transfer_start", received.Type);
        Assert.Null(received.SessionId);
        var payload = received.GetPayload<FileTransferSessionStartDto>();
        Assert.NotNull(payload);
        Assert.Equal("t1", payload.TransferId);
        Assert.Equal(["folder", "a.txt"], payload.TopLevelEntries);
        Assert.Equal(["folder", "folder/sub"], payload.Directories);
        Assert.Equal(3, payload.TotalFiles);
        // 5_000_000_000 is above int.MaxValue (2,147,483,647), so this holds only if the total
        // stays a long through the JsonElement round trip.
        Assert.Equal(5_000_000_000, payload.TotalBytes);
    }

    [Fact]
    public void MessageWithoutPayloadGivesNoPayload()
    {
        var received = SignalingMessage.FromJson(SignalingMessage.Create("disconnect", "123456789").ToJson());

        Assert.NotNull(received);
        Assert.Equal("123456789", received.SessionId);
        // Create stores a null Payload when none is given, so GetPayload finds no Object kind and
        // returns default, which is null for a class.
        Assert.Null(received.GetPayload<SessionInfoDto>());
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("{\"sessionId\":\"123\"}")]
    public void TextThatIsNotAMessageGivesNull(string text)
    {
        // The second text is valid JSON with no type, so the null comes from the empty-Type check,
        // not from the JsonException catch.
        Assert.Null(SignalingMessage.FromJson(text));
    }
}
