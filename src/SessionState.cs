/*
 * Names the stages a connection can be in, including Failed.
 */
namespace IaxTest;

public enum SessionState
{
    Idle,
    Connecting,
    Connected,
    Disconnecting,
    Failed,
}
