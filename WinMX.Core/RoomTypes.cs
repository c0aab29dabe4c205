namespace WinMX.Core;

/// <summary>
/// The rank byte of a user record. Rooms name the two lower ranks Guest and Voiced, clients
/// Visitor and User; each pair is one value.
/// </summary>
public enum RoomRank : byte
{
    Visitor = 0,
    Guest = Visitor,
    User = 1,
    Voiced = User,
    Operator = 2,
    Host = 3,
}

/// <summary>
/// The line type a user announces, a u16 on the wire.
/// </summary>
public enum ConnectionType : ushort
{
    Unknown = 0,
    Modem14K = 1,
    Modem28K = 2,
    Modem33K = 3,
    Modem56K = 4,
    Isdn64K = 5,
    Isdn128K = 6,
    Cable = 7,
    Dsl = 8,
    T1 = 9,
    Direct = 10,
}

/// <summary>
/// What a guest may do in a hosted room, lowest first. Everyone is below every account and only
/// serves as a setting meaning "no restriction".
/// </summary>
public enum RoomAccess
{
    Everyone = -1,
    User = 0,
    Member = 1,
    Admin = 2,
    Cohost = 3,
    Host = 4,
}

/// <summary>
/// A named room account: the login, its key and the access it grants; Bot marks a bot account,
/// whose multi-line messages the room splits.
/// </summary>
public sealed record RoomAccount(string Login, string Key, RoomAccess Access, bool Bot = false);

/// <summary>
/// How a room splits bot messages. Multiline also splits the Ouka line tokens, so Ouka is the
/// same value.
/// </summary>
public enum BotCompatibility
{
    None = 0,
    Native = 1,
    Multiline = 2,
    Ouka = Multiline,
    EServ = 3,
}

/// <summary>
/// One user record; on the wire: name, address, port, speed, files, rank. PrimaryAddress and PrimaryPort route to the
/// user's peer-network primary; 0 means none. Name is the wire name and may carry colour codes.
/// </summary>
public sealed record Participant(string Name, uint PrimaryAddress = 0, ushort PrimaryPort = 0,
    RoomRank Rank = RoomRank.Visitor, ConnectionType Speed = ConnectionType.Unknown, uint Files = 0);

/// <summary>
/// A listed room: its address, user count, user limit and topic.
/// </summary>
public sealed record WpnChannel(string Name, uint Users, uint Limit, string Topic);
