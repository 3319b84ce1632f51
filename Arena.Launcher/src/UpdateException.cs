namespace Arena.Launcher;

/// <summary>Güncelleme reddedildi ya da uygulanamadı; ileti oyuncuya gösterilir.</summary>
public sealed class UpdateException : Exception
{
    public UpdateException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
