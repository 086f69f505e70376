/*
 * Voice server status: no connection, offline or online.
 */
namespace Qualarex.Core.ServerStats;

public enum VoiceServerState
{
    NoConnection,
    Offline,
    Online
}
