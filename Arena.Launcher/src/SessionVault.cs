/*
 * Persists one StoredSession as JSON, encrypted by an ISecretStore, in a single file. Save wraps
 * the session in a versioned FileModel, writes the protected bytes to a ".tmp" sibling and moves
 * that file over the target. Load reverses the steps and returns the session only when the format
 * version, token and backend all check out. IO and access errors are swallowed in all three
 * methods, and JSON errors in Load, so failures surface as null or as a silent no-op.
 */
namespace Arena.Launcher;

/// <summary>
/// Saklanan oturum: arka uç, kullanıcı adı, takma ad ve yenileme jetonu.
/// </summary>
public sealed record StoredSession(
    string Backend,
    string UserName,
    string Nickname,
    string RefreshToken);

public sealed class SessionVault
{
    private const int FormatVersion = 1;

    private readonly string _path;
    private readonly ISecretStore _protector;

    public SessionVault(string path, ISecretStore protector)
    {
        _path = path ?? throw new ArgumentNullException(nameof(path));
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
    }

    public StoredSession? Load(string backend)
    {
        // With no usable secret store, the file is not even read.
        if (!_protector.Available) return null;
        try
        {
            if (!File.Exists(_path)) return null;
            // A null result covers a missing key, a changed key or a corrupted file; all of these
            // are treated as having no session.
            byte[]? plain = _protector.Unprotect(File.ReadAllBytes(_path));
            if (plain is null) return null;
            // Web defaults use camelCase names and case-insensitive matching, so the JSON keys are
            // "v", "backend", "user", "nick" and "token".
            FileModel? model = System.Text.Json.JsonSerializer.Deserialize<FileModel>(
                System.Text.Encoding.UTF8.GetString(plain),
                new System.Text.Json.JsonSerializerOptions(
                    System.Text.Json.JsonSerializerDefaults.Web));
            // A session stored for another backend yields null but is left on disk; the backend
            // match ignores case.
            if (model is null || model.V != FormatVersion
                || string.IsNullOrEmpty(model.Token)
                || !string.Equals(model.Backend, backend, StringComparison.OrdinalIgnoreCase))
                return null;
            // Missing user or nick fields become empty strings, while the token is already known
            // to be non-empty.
            return new StoredSession(
                model.Backend, model.User ?? string.Empty,
                model.Nick ?? string.Empty, model.Token);
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException
                   or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    public void Save(StoredSession session)
    {
        // A session without a refresh token is not written, and any earlier file stays in place.
        if (!_protector.Available || string.IsNullOrEmpty(session.RefreshToken)) return;
        try
        {
            string? directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            var model = new FileModel(FormatVersion, session.Backend, session.UserName,
                session.Nickname, session.RefreshToken);
            string json = System.Text.Json.JsonSerializer.Serialize(
                model, new System.Text.Json.JsonSerializerOptions(
                    System.Text.Json.JsonSerializerDefaults.Web));
            // Writing to a temporary file first and then moving it keeps an interrupted write from
            // replacing a good session file.
            string temp = _path + ".tmp";
            File.WriteAllBytes(temp,
                _protector.Protect(System.Text.Encoding.UTF8.GetBytes(json)));
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Deleting a file that is already missing is a no-op, and a locked or denied file is left as
    /// it is without an error.
    /// </summary>
    public void Clear()
    {
        try
        {
            if (File.Exists(_path))
                File.Delete(_path);
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private sealed record FileModel(int V, string Backend, string? User,
        string? Nick, string? Token);
}
