/*
 * Runs an action through Invoke when the control's handle exists and belongs to another thread,
 * otherwise runs it inline.
 */
using System;
using System.Windows.Forms;

namespace DORMEVEL.WinForms;

internal static class ControlExtensions
{
    public static void InvokeIfRequired(this Control c, Action a)
    {
        if (c.IsHandleCreated && c.InvokeRequired)
            c.Invoke(a);
        else
            a();
    }
}
