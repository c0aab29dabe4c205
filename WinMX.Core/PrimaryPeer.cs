using System.Net;

namespace WinMX.Core;

/// <summary>
/// A primary listed by the peer cache: its IPv4 TCP endpoint for the secondary sign-in, its UDP
/// port (part of every user handle on it) and how many more secondaries it accepts.
/// </summary>
public sealed record PrimaryPeer(IPEndPoint TcpEndpoint, ushort UdpPort, int FreeSecondarySlots);
