/*
 * Immutable positional records for session, account and versioned text data; being records, they
 * get value equality and deconstruction.
 */
namespace Arena.Launcher;

public sealed record SessionInfo(
    string AccountId,
    string UserName,
    string Nickname,
    bool MustChangePassword,
    string RecoveryCode)
{
}
public sealed record AccountInfo(
    string UserName,
    string Nickname,
    int NicknameChangeInSeconds);

public sealed record KvkkText(
    string Version,
    string Text);
