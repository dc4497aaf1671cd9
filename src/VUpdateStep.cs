/*
 * Update stages reported to UpdateCallback; implicit values run from 0 (WAIT_FOR_UPDATE) to 10
 * (ERROR_OCCURRED).
 */
using System.Diagnostics.CodeAnalysis;

namespace ClientUpdateTool
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    enum VUpdateStep
    {
        WAIT_FOR_UPDATE,
        VALIDATING_UPDATE,
        FILE_TRANSFER,
        UPDATE,
        UPDATE_CONTROL_SERVER,
        UPDATE_DRIVERS,
        UPDATE_ERT,
        SYSTEM_UPDATE,
        REBOOTING,
        DONE,
        ERROR_OCCURRED
    }
}
