namespace Otocic;

/// <summary>
/// Jedna poruka razgovora: korisnikova ili modelova.
/// </summary>
public record ChatMessage(bool FromUser, string Text);
