using System;
using System.Windows.Forms;

namespace Ensure
{
    public static class ControlExtensions
    {
        /// <summary>
        /// Runs the action on the control's UI thread and waits for it to finish.
        /// </summary>
        public static void UIThread(this Control control, Action action)
        {
            if (control.InvokeRequired)
            {
                control.Invoke(action);
            }
            else
            {
                action();
            }
        }
    }
}
