using SpeedTest.Models;
using SpeedTest.Network;
using Xunit;

namespace SpeedTest.Tests;

/// <summary>DirectChatService always listens on 45679, so its tests share one collection.</summary>
[Collection("Direct chat port 45679")]
public class ChatTests
{
    [Fact]
    public async Task Direct_chat_message_crosses_a_loopback_connection()
    {
        using var chat = new DirectChatService();
        var got = new TaskCompletionSource<ChatMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        chat.OnMessageReceived += m => got.TrySetResult(m);
        // The multicast service is only stored, never used; none is started here.
        chat.Start(null!);
        await chat.ConnectAsync("127.0.0.1");

        chat.SendToAll(new ChatMessage("127.0.0.1", "hello", DateTime.Now, ChatMessageType.Text));

        var msg = await got.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("hello", msg.Text);
    }
}
