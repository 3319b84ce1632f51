namespace Arena.Launcher;

/// <summary>
/// One-shot launch code minted by <c>POST /auth/launch-code</c>.
/// </summary>
/// <param name="Code">Opaque code the launcher passes to the game on the command line.</param>
/// <param name="ExpiresIn">Seconds until the code stops being accepted.</param>
public sealed record LaunchCode(string Code, int ExpiresIn);
