/*
 * Delegate that passes the component list by reference, so handlers may replace it.
 */
using System.Collections.Generic;

namespace ClientUpdateTool.Dialog
{
    internal delegate void UpdateComponentsLoadedEventHandler(ref List<VUpdateComponent> components);
}
