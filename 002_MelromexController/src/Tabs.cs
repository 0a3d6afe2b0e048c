namespace Melromex.Controller {
    /// <summary>The device list's sidebar order.</summary>
    public enum SortMode { Name, Recent, Client }

    /// <summary>The left rail's tabs.</summary>
    public enum Tab { HostId, Devices, Profile }
}
