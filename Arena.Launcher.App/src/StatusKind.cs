namespace Arena.Launcher.App;

/// <summary>Durum satırının türü: sürüyor (soluk), hata (turuncu), bilgi (yeşil).</summary>
public enum StatusKind
{
    Busy,
    Error,
    Info,
}
