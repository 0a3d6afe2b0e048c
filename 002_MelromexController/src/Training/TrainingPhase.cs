namespace Melromex.Controller.Training {
    /// <summary>Where the Training tab stands.</summary>
    public enum TrainingPhase { Checking, Unsupported, Idle, Active, Disconnected }
}
