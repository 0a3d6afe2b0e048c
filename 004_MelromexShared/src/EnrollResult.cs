using System.Net.Http.Json;

namespace Melromex.Shared;

/// <summary>Result of an enroll: the device identity the server assigned.</summary>
public record EnrollResult(long DeviceId, string DeviceSecret, long ClientId);
