/*
 * Holds one dismiss callback that runs at most once: Dismiss calls it if present and then clears
 * it, and Invalidate clears it without calling it.
 */
using System;

namespace TokenLib
{
    public class DialogDismiss
    {
        Action dismissAction;

        public DialogDismiss(Action dismissAction)
        {
            this.dismissAction = dismissAction;
        }

        public void SetAction(Action dismissAction)
        {
            this.dismissAction = dismissAction;
        }

        public void Invalidate()
        {
            dismissAction = null;
        }

        public void Dismiss()
        {
            // Any exception from the callback is swallowed and the action is still cleared, so a
            // second Dismiss does nothing.
            if (dismissAction != null)
            {
                try
                {
                    dismissAction(); // Dismiss off to all subscribers
                }
                catch (Exception)
                {
                }

                dismissAction = null;
            }
        }
    }
}
