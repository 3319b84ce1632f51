namespace Arena.Launcher.App;

public static class TurkishText
{
    /// <summary>Türkçe büyük harf: "i" → "İ", "ı" → "I". Kültür verisine (ICU) bağlı kalmasın diye
    /// bu ikisi elle çevrilir; gerisi değişmez büyük harf kuralıyla.</summary>
    public static string Upper(string text) => text.Replace('i', 'İ').Replace('ı', 'I').ToUpperInvariant();
}
