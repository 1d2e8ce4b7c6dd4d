namespace Otocic;

/// <summary>
/// Pregled chata dok se u postavkama ne može upisati Anthropic API ključ: odgovara lokalno, bez
/// mreže, navodeći korisnikovu zadnju poruku.
/// </summary>
public class PreviewChatService : IChatService
{
    public async Task<string> SendAsync(IReadOnlyList<ChatMessage> history, CancellationToken cancel)
    {
        // A short pause, so the "…" bubble shows as it would while a real model answers.
        await Task.Delay(700, cancel);
        var last = history.Last(m => m.FromUser).Text;
        return $"Tvoja poruka: „{last}“. Ovo je samo pregled chata: pravi odgovori stižu kad se u "
            + "Postavke → Claude chat bude mogao upisati Anthropic API ključ.";
    }
}
