namespace Arena.Launcher;

/// <summary>Hesap sunucusunun reddettiği ya da ulaşılamayan bir istek. İleti oyuncuya
/// gösterilecek Türkçe metindir; sunucunun kodu <see cref="Code"/>'da kalır.</summary>
public sealed class ApiException : Exception
{
    public ApiException(string code, int status, int retryAfter, Exception? inner = null)
        : base(LauncherErrors.Message(code, retryAfter), inner)
    {
        Code = code ?? string.Empty;
        Status = status;
    }

    /// <summary>Sunucunun hata kodu (<c>rate_limited</c>, <c>signed_out</c>...).</summary>
    public string Code { get; }

    /// <summary>HTTP durum kodu; sunucuya ulaşılamadıysa 0.</summary>
    public int Status { get; }

    public bool IsNetwork => Code == "network";
}
