/*
 * How the target device is reached: USB or IPv4 network.
 */
namespace ClientUpdateTool
{
    public enum VUpdateConnectionType
    {
        USB,
        IPv4,
    }
}
