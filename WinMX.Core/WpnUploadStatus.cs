/*
 * Immutable snapshot of one upload's file, user, progress and cancel callback.
 */
namespace WinMX.Core;

public sealed record WpnUploadStatus(Guid Id, string File, string User, uint Size,
    ulong Bytes, string Message, bool Active, bool Complete, Action Cancel);
