namespace Arena.Launcher;

/// <summary>
/// Ekrana basılan eylem.
/// </summary>
public enum PlayAction
{
    /// <summary>
    /// Values are implicit from declaration order; reordering members changes their numbers.
    /// </summary>
    Checking,
    Install,
    Update,
    UpdateLauncher,
    Play,
    ServerMismatch,
    Unreachable,
    Running,
}
