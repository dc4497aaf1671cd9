/*
 * Processor architecture values: 32-bit x86 or 64-bit x64.
 */
namespace ClientUpdateTool
{
    enum VRemoteArchitecture
    {
        x86,
        x64
    }
}
