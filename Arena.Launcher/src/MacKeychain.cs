using System.Diagnostics;

namespace Arena.Launcher;

/// <summary>
/// macOS oturum anahtarlığı, /usr/bin/security üzerinden. Gizli base64 olarak "genel parola"
/// kaydında durur; yazarken komut satırına değil, aracın standart girdisine verilir.
/// </summary>
public sealed class MacKeychain : IKeychain
{
    private const string Tool = "/usr/bin/security";
    // security's exit code for "the item could not be found".
    private const int NotFound = 44;

    public bool Available => OperatingSystem.IsMacOS() && File.Exists(Tool);

    public byte[]? Find(string service, string account)
    {
        if (!Available) return null;
        var (code, output) = Run(null, "find-generic-password", "-s", service, "-a", account, "-w");
        if (code != 0) return null;
        try
        {
            return Convert.FromBase64String(output.Trim());
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public bool Save(string service, string account, byte[] secret)
    {
        if (!Available) return false;
        // Interactive mode reads the command from stdin, so the secret never shows in the process
        // list. Base64 has no spaces or quotes that the tool's parser would split on.
        var command = "add-generic-password -U -s " + Quote(service) + " -a " + Quote(account)
            + " -w " + Convert.ToBase64String(secret) + "\n";
        return Run(command, "-i").Code == 0 && Find(service, account) is { } stored && stored.SequenceEqual(secret);
    }

    public bool Delete(string service, string account)
    {
        if (!Available) return false;
        var code = Run(null, "delete-generic-password", "-s", service, "-a", account).Code;
        return code == 0 || code == NotFound;
    }

    private static string Quote(string text) => "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    private static (int Code, string Output) Run(string? input, params string[] arguments)
    {
        var info = new ProcessStartInfo(Tool)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        try
        {
            using var process = Process.Start(info);
            if (process is null) return (-1, string.Empty);
            if (input is not null) process.StandardInput.Write(input);
            process.StandardInput.Close();
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            _ = error.Result;
            return (process.ExitCode, output);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return (-1, string.Empty);
        }
    }
}
