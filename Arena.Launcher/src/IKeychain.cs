namespace Arena.Launcher;

/// <summary>
/// Find returns null when nothing is stored; Save and Delete report success.
/// </summary>
public interface IKeychain
{
    /// <summary>Bu ortamda anahtarlık varsa.</summary>
    bool Available { get; }

    /// <summary>(servis, hesap) için kayıtlı gizli; yoksa <see langword="null"/>.</summary>
    byte[]? Find(string service, string account);

    /// <summary>Gizliyi doğrudan anahtarlıkta kaydeder (varsa üzerine yazar).</summary>
    bool Save(string service, string account, byte[] secret);

    bool Delete(string service, string account);
}
