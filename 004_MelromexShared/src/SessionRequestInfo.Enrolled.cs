namespace Melromex.Shared;

public partial record SessionRequestInfo
{
    /// <summary>
    /// The request came from an enrolled device — one the server knows by a numeric id — rather
    /// than from an anonymous advertiser known only by its machine or host id.
    /// </summary>
    public bool Enrolled => DeviceId is not null;
}
