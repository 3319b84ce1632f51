/*
 * Turns error codes, exception chains, byte counts and remaining time into the Turkish text shown
 * to the player. The class keeps no state. Message maps several alias codes to one shared
 * sentence. Describe, Size and Remaining each build their text from their own argument alone.
 */
using System.Globalization;

namespace Arena.Launcher;

/// <summary>Hata kodlarının, boyutların ve kalan sürenin oyuncuya gösterilen Türkçe metni.</summary>
public static class LauncherErrors
{
    /// <summary>Sunucu ya da istemci hata kodunun iletisi. Bilinmeyen kod, kodu da yazar.</summary>
    public static string Message(string? code, int retryAfter) => code switch
    {
        "network" => "Sunucuya ulaşılamıyor. İnternet bağlantını denetle.",
        "rate_limited" or "too_many_attempts" => retryAfter > 0
            ? "Çok fazla deneme yapıldı. " + retryAfter.ToString(CultureInfo.InvariantCulture) + " saniye sonra yeniden dene."
            : "Çok fazla deneme yapıldı. Biraz bekleyip yeniden dene.",
        "server_error" => "Sunucuda bir sorun oluştu. Biraz sonra yeniden dene.",
        "maintenance" => "Sunucu bakımda. Biraz sonra yeniden dene.",
        "bad_response" => "Sunucudan beklenmeyen bir yanıt geldi.",
        "signed_out" => "Oturum açık değil. Önce giriş yap.",
        "unauthorized" or "invalid_token" or "token_expired" or "invalid_refresh" or "invalid_refresh_token"
            or "refresh_invalid" or "session_expired" or "session_revoked"
            => "Oturumun süresi doldu. Yeniden giriş yap.",
        "invalid_credentials" or "bad_credentials" => "Kullanıcı adı ya da şifre yanlış.",
        "wrong_password" or "invalid_password" or "password_incorrect" => "Şifre yanlış.",
        "username_taken" or "user_name_taken" or "user_exists" => "Bu kullanıcı adı alınmış. Başka bir ad dene.",
        "nickname_taken" => "Bu takma ad alınmış. Başka bir ad dene.",
        "invalid_username" or "invalid_user_name" => "Kullanıcı adı geçersiz. Başka bir ad dene.",
        "invalid_nickname" => "Takma ad geçersiz. Başka bir ad dene.",
        "weak_password" or "password_too_short" => "Şifre çok kısa ya da zayıf.",
        "kvkk_required" or "kvkk_outdated" => "Devam etmek için KVKK aydınlatma metnini onaylaman gerekiyor.",
        "must_change_password" or "password_change_required" => "Şifreni değiştirmen gerekiyor. Sitede şifreni yenileyip yeniden giriş yap.",
        "launch_code_invalid" => "Başlatma kodu geçersiz ya da süresi dolmuş. Oyunu yeniden başlat.",
        "account_locked" or "account_banned" or "banned" => "Bu hesap kilitli. Destekle iletişime geç.",
        "account_not_found" or "not_found" => "Hesap bulunamadı.",
        "forbidden" => "Bu işlem için yetkin yok.",
        "invalid_request" or "validation_failed" => "İstek geçersiz. Girdiğin bilgileri denetle.",
        null or "" => "Bilinmeyen bir hata oluştu.",
        _ => "Sunucu isteği reddetti (" + code + ").",
    };

    /// <summary>
    /// One line for a log or a status field: the messages of the exception and its inner ones,
    /// cut to <paramref name="maxLength"/> characters. A timeout reads as such instead of
    /// "A task was canceled".
    /// </summary>
    public static string Describe(Exception exception, int maxLength)
    {
        var parts = new List<string>();
        // Walks from the outermost exception inward, so the log line reads from the general
        // failure to its cause.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            // Cancellation and timeout both become the same fixed word. A TaskCanceledException
            // wrapping a TimeoutException then yields one entry, because the duplicate check below
            // drops the second.
            var text = current is TaskCanceledException or TimeoutException
                ? "zaman aşımı"
                : current.Message.ReplaceLineEndings(" ").Trim();
            // Inner exceptions often repeat the outer message, so empty and repeated texts are
            // skipped.
            if (text.Length > 0 && !parts.Contains(text)) parts.Add(text);
        }
        // When every message was empty, the exception's type name keeps the line from being blank.
        var line = parts.Count > 0 ? string.Join(" → ", parts) : exception.GetType().Name;
        // Keeps maxLength - 1 characters plus the ellipsis, so the result is exactly maxLength
        // long. For example, a 450-character line with 400 becomes 399 characters plus "…". A
        // maxLength of 1 or less disables the cut.
        return maxLength > 1 && line.Length > maxLength ? line[..(maxLength - 1)] + "…" : line;
    }

    /// <summary>İkili katlarla okunur boyut: "512 B", "1,5 KB", "2,3 GB".</summary>
    public static string Size(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        // Negative sizes are clamped to zero and shown as "0 B".
        double value = Math.Max(0, bytes);
        var unit = 0;
        // Stops at TB, so larger values stay in TB above 1024 instead of running past the array.
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        // Plain bytes, and any value of 100 or more, are shown whole. Smaller values get one
        // decimal with a comma. For example, 1536 gives 1.5, shown as "1,5 KB", and 157286400
        // gives "150 MB".
        var text = unit == 0 || value >= 100
            ? Math.Round(value).ToString("0", CultureInfo.InvariantCulture)
            : value.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',');
        return text + " " + units[unit];
    }

    /// <summary>Kalan süre: "45 sn", "3 dk 20 sn", "1 sa 5 dk"; bilinmiyorsa "bilinmiyor".</summary>
    public static string Remaining(TimeSpan? remaining)
    {
        // Both null and negative durations count as unknown.
        if (remaining is not { } time || time < TimeSpan.Zero) return "bilinmiyor";
        // Rounding up counts a partial second as a full one: 0.2 s reads "1 sn" and 59.1 s reads
        // "60 sn" → "1 dk 0 sn".
        var seconds = (long)Math.Ceiling(time.TotalSeconds);
        if (seconds < 60) return seconds + " sn";
        // For example, 200 s gives "3 dk 20 sn".
        if (seconds < 3600) return seconds / 60 + " dk " + seconds % 60 + " sn";
        // From an hour up, seconds are dropped: 3900 s gives "1 sa 5 dk".
        return seconds / 3600 + " sa " + seconds % 3600 / 60 + " dk";
    }
}
