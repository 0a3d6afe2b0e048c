using System.Text.Json.Serialization;

namespace Melromex.Shared;

/// <summary>
/// Une demande de session de contrôle à distance : type, note et machine.
/// </summary>
public record SessionRequestMessage(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("note")] string Note,
    [property: JsonPropertyName("machine")] string Machine)
{
    /// <summary>
    /// Fixed tag written with each message; being get-only, an incoming value is never bound to it.
    /// </summary>
    [JsonPropertyName("type")] public string Type => "session-request";
}

/// <summary>
/// L'identité d'un membre du staff : jeton, nom, rôle et avatar facultatif.
/// </summary>
public record StaffLogin(
    string Token,
    string Name,
    string Role,
    string? AvatarUrl = null);

/// <summary>
/// L'état de la session vérifiée, avec le membre du staff et l'e-mail associés
/// le cas échéant.
/// </summary>
public record SessionStatus(
    SessionCheck Check,
    StaffLogin? Staff = null,
    string? Email = null);

/// <summary>
/// Un hôte enregistré : identifiant, nom et secret.
/// </summary>
public record SavedHost(
    string HostId,
    string Name,
    string Secret);

/// <summary>
/// Une machine listée pour le Client. Personal marque celles qui ont un
/// propriétaire ; Online = agent joignable.
/// </summary>
public record DeviceEntry(
    long Id,
    string Name,
    bool Online,
    string ClientName,
    string SubscriptionStatus,
    string? Os = null,
    long? LastSeenAt = null,
    string? OwnerName = null)
{
    /// <summary>
    /// Derived from OwnerName rather than stored: only null means not personal, so an empty owner
    /// name still counts as personal.
    /// </summary>
    public bool Personal => OwnerName is not null;
}
