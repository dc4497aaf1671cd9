/*
 * Holds the named return code for a successful update, zero.
 */
namespace ClientUpdateTool
{
    static class UpdateErrorCode
    {
        public const int UP_GENERAL_OK = 0;
    }
}
