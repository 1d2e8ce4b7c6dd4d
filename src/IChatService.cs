using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Otocic;

/// <summary>
/// Sučelje jezičnog modela.
/// </summary>
public interface IChatService
{
    /// <summary>
    /// Pošalji razgovor modelu i vrati njegov odgovor.
    /// </summary>
    Task<string> SendAsync(IReadOnlyList<ChatMessage> history, CancellationToken cancel);
}
