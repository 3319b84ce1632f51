namespace Arena.Launcher;

/// <summary>Gizli verileri platformun koruma mekanizmasıyla korur ve çözer.</summary>
public interface ISecretStore
{
    /// <summary>Bu ortamda depolama varsa.</summary>
    bool Available { get; }

    /// <summary><paramref name="plain"/>'yi korumalı biçime çevirir.</summary>
    byte[]? Protect(byte[] plain);

    /// <summary><see cref="Protect"/>'in tersi.</summary>
    byte[]? Unprotect(byte[] cipher);
}
