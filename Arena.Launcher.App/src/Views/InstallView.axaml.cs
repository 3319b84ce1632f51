/*
 * Host screen for installing, updating or uninstalling the launcher. The host fills it with
 * ShowInstall or ShowUninstall, listens for Confirmed and Cancelled, and calls SetStatus while the
 * work runs. The same two checkboxes mean different things per mode, so what Confirmed's two flags
 * mean depends on which Show method was called last.
 */
using Avalonia;
using Avalonia.Controls;

namespace Arena.Launcher.App.Views;

// Kurulum/güncelleme ve kaldırma ekranı.

public partial class InstallView : UserControl
{
    // Kutuların işaret durumları: masaüstü kutusu, Başlat menüsü kutusu.
    public event Action<bool, bool>? Confirmed;
    public event Action? Cancelled;

    public InstallView()
    {
        InitializeComponent();
        // IsChecked is a nullable bool, so an indeterminate box counts as unchecked.
        InstallButton.Click += (_, _) => Confirmed?.Invoke(DesktopCheck.IsChecked == true, StartMenuCheck.IsChecked == true);
        CancelButton.Click += (_, _) => Cancelled?.Invoke();
    }

    public void ShowInstall(string location, string sizes, bool update, bool mac = false)
    {
        Heading.Text = update ? "GALVALOR'NI GÜNCELLE" : "GALVALOR'NI KUR";

        // On macOS both shortcut boxes are hidden, so Confirmed reports whatever state they were
        // left in.
        if (mac)
        {
            Intro.Text = update
                ? "Başlatıcı bu Mac'te zaten kurulu. Bu kopya Uygulamalar klasöründekinin yerine konur (oturum ve ayarlar korunur), sonra kurulu başlatıcı açılır."
                : "Başlatıcı Uygulamalar klasörüne kopyalanır; oyunu başlatıcı indirir ve güncel tutar. Hesabına buradan girer, oyunu buradan başlatırsın. Kurulum yönetici şifresi istemez; yalnız senin kullanıcı hesabına kurulur. İndirdiğin kopyayı kurulumdan sonra silebilirsin.";
            DesktopCheck.IsVisible = false;
            StartMenuCheck.IsVisible = false;
        }
        else if (update)
            Intro.Text = "Başlatıcı bu bilgisayarda zaten kurulu. Bu kopya kurulu olanın yerine konur (kısayollar ve ayarlar korunur), sonra kurulu başlatıcı açılır.";

        // A fresh install on a non-Mac machine keeps the intro text from the markup, because
        // neither branch above sets it.
        Location.Text = location;
        Sizes.Text = sizes;
        InstallButton.Content = update ? "GÜNCELLE VE AÇ" : "KUR";
    }

    public void ShowUninstall(string location, string gameSize, bool mac = false)
    {
        Heading.Text = "GALVALOR'NI KALDIR";
        Intro.Text = mac
            ? "Başlatıcı (Uygulamalar klasöründen), oturumu ve günlükleri silinir. Hesabın sunucuda durur (hesabını silmek için: oyun.example/hesabim)."
            : "Başlatıcı, kısayollar ve \"Programlar ve Özellikler\" girişi silinir. Oyun ayarların (Belgeler dışında, AppData\\LocalLow altında) silinmez; hesabın sunucuda durur (hesabını silmek için: oyun.example/hesabim).";
        Location.Text = location;
        Sizes.Text = string.Empty;

        // In uninstall mode the desktop box is reused as "delete game files". It starts checked,
        // so Confirmed's first flag means delete the game.
        DesktopCheck.Content = $"Oyun dosyalarını da sil ({gameSize})";
        DesktopCheck.IsChecked = true;
        DesktopCheck.IsVisible = true;

        // The Start menu box becomes "delete game settings". It starts unchecked, is shown only on
        // macOS, and feeds Confirmed's second flag.
        StartMenuCheck.Content = "Oyun ayarlarını da sil (grafik, ses, tuşlar)";
        StartMenuCheck.IsChecked = false;
        StartMenuCheck.IsVisible = mac;

        InstallButton.Content = "KALDIR";
        // The style class is swapped so the button is styled as destructive.
        InstallButton.Classes.Remove("primary");
        InstallButton.Classes.Add("danger");
    }

    public void SetStatus(string text, bool busy)
    {
        Status.Text = text;
        // While busy, both buttons are disabled, so neither event can fire again until SetStatus
        // is called with busy false.
        InstallButton.IsEnabled = !busy;
        CancelButton.IsEnabled = !busy;
    }
}
