namespace Melromex.Controller.Training {
    /// <summary>How the pane will reach its client.</summary>
    public enum ConnectRoute { Device, Classic, Impossible }
}
