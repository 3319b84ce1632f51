using System.ComponentModel;
using System.Diagnostics;

namespace Arena.Launcher.App;

/// <summary>Sitenin sayfaları (kayıt, hesabım, profil, yama notları) sistemin tarayıcısında açılır.</summary>
public static class SiteLinks
{
    /// <summary>"https://site.example/" + "/kayit/" → "https://site.example/kayit/".</summary>
    public static string Url(string site, string path) => site.TrimEnd('/') + "/" + path.TrimStart('/');

    /// <summary>Oyuncunun sitedeki profili; takma ad (Türkçe harfler dahil) yol parçası olarak kodlanır.</summary>
    public static string ProfilePath(string nickname) => "/profil/" + Uri.EscapeDataString(nickname) + "/";

    /// <summary>Adresi varsayılan tarayıcıda açar: Linux'ta xdg-open, macOS'ta open, Windows'ta kabuk.
    /// Tarayıcı açılamazsa false.</summary>
    public static bool Open(string url)
    {
        var start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(url) { UseShellExecute = true }
            : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open") { UseShellExecute = false, ArgumentList = { url } };
        try
        {
            using (Process.Start(start)) { }
            return true;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }
}
