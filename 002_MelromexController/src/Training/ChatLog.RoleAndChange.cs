namespace Melromex.Controller.Training {
    /// <summary>Who said a chat line.</summary>
    public enum ChatRole { Trainee, Ai, Operator }

    /// <summary>What changed in a pane, so a caller can refresh the smallest amount that is true.</summary>
    public enum ChatChange { None, Added, Updated }
}
