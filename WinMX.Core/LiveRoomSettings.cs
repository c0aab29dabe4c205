/*
 * Declares an immutable record carrying one live room's configuration; chat logging is off and
 * five connections per IP are allowed unless callers pass other values.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace WinMX.Core;

/// <summary>
/// Record equality compares the three array members by reference, so two settings holding equal
/// array contents in distinct arrays are not equal.
/// </summary>
public sealed record LiveRoomSettings(string Topic, string Motto, int Capacity,
                                  string Password, RoomAccess VisibilityAccess, RoomAccess RedirectAccess,
                                  string[] DisabledCommands, string[] BlockedWords, RoomAccount[] Accounts,
                                  bool LogChat = false, int ConnectionsPerIp = 5);
