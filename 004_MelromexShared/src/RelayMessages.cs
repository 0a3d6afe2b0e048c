using System.Net.WebSockets;
using System.Text.Json.Serialization;

namespace Melromex.Shared;

/// <summary>
/// Keepalive pour les sockets relais. Sans trafic, un équipement intermédiaire
/// peut couper un tunnel au repos. Un Agent est par nature un processus de
/// fond et doit garder son lien ouvert. Surtout ne pas « nettoyer » ces
/// réglages sous prétexte qu'ils semblent superflus.
/// </summary>
public static class RelayKeepAlive
{
    /// <summary>Un ping toutes les quinze secondes.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(15);

    /// <summary>Un pong attendu dans ce délai sinon le socket est déclaré
    /// mort.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>Applique les réglages au socket, avant le Connect. Retourne le
    /// socket pour pouvoir chaîner.</summary>
    public static ClientWebSocket Configure(ClientWebSocket ws)
    {
        // Options become read-only once the socket connects, so this must run before ConnectAsync.
        ws.Options.KeepAliveInterval = Interval;
        // With a timeout set, each ping waits for a pong, so a silent peer is dropped within about
        // 25 seconds (15 interval plus 10 wait).
        ws.Options.KeepAliveTimeout = Timeout;
        return ws;
    }
}

/// <summary>
/// Un audio d'entraînement publié par un agent : identifiant, format, durée,
/// langue et contenu dans <c>data</c>.
/// </summary>
public record TrainingAudio(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("format")] string Format,
    [property: JsonPropertyName("durationMs")] int DurationMs,
    [property: JsonPropertyName("language")] string Language,
    [property: JsonPropertyName("data")] string Data)
{
    /// <summary>
    /// Computed, so it is written as a fixed tag on every serialisation and ignored when reading
    /// back.
    /// </summary>
    [JsonPropertyName("type")] public string Type => "training-audio";
}
