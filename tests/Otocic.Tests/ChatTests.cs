/*
 * Checks PreviewChatService through the IChatService interface. One test confirms the reply quotes
 * only the latest user message, and the other confirms an already cancelled token ends the call
 * with a cancellation exception.
 */
using Otocic;
using Xunit;

public class ChatTests
{
    readonly IChatService _chat = new PreviewChatService();

    [Fact]
    public async Task ReplyQuotesTheUsersLastMessage()
    {
        var history = new List<ChatMessage>
        {
            new(true, "Prvo pitanje"),
            new(false, "Prvi odgovor"),
            new(true, "Kakvo je vrijeme sutra?"),
        };

        var reply = await _chat.SendAsync(history, CancellationToken.None);

        Assert.Contains("Kakvo je vrijeme sutra?", reply);
        Assert.DoesNotContain("Prvo pitanje", reply);
    }

    [Fact]
    public async Task CancelledRequestGivesNoReply()
    {
        var history = new List<ChatMessage> { new(true, "Bok") };

        // ThrowsAnyAsync also accepts subtypes such as TaskCanceledException, which is what a
        // cancelled Task.Delay throws.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => _chat.SendAsync(history, new CancellationToken(canceled: true)));
    }
}
