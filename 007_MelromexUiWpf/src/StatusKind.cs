namespace Melromex.Ui.Wpf;

/// <summary>What a status line is saying, which decides the colour of its dot.</summary>
public enum StatusKind
{
    /// <summary>Nothing to say; the pill shows no dot.</summary>
    None,
    /// <summary>Signed out, or waiting for something to start.</summary>
    Idle,
    /// <summary>Checking or working; an answer is on its way.</summary>
    Busy,
    /// <summary>Connected and running.</summary>
    Live,
    /// <summary>Something failed.</summary>
    Error,
}
