/*
 * Commands the gateway submits to the server loop, each carrying the player id plus a connection
 * or a decoded frame.
 */
using SelvaVia.Framework.Protocol;

namespace SelvaVia.Server.Gateway;

public abstract class ServerCommand { public int PlayerId; }
public sealed class ConnectCommand : ServerCommand { public IClientConnection Connection; }
public sealed class DisconnectCommand : ServerCommand { public IClientConnection Connection; }
public sealed class FrameCommand : ServerCommand { public Frame Frame; }
