/*
 * Adds a keydown handler on the minion container that moves the element under the current cursor
 * to the front or back of the stacking order.
 */
using System.Html;

using jQueryApi;

using Support.Classes;
using PnxDollops;
using ThemeChain;

namespace WelteTix
{
    public class MiKeys: MiRcMenu
    {
        protected void AddKeyboardKeys () {
            // The .PnxEditKeys namespace lets RemKeyboardKeys unbind just this handler.
            Element.Bind("keydown.PnxEditKeys", MinionEditKeys);
        }

        protected void RemKeyboardKeys () {
            Element.Unbind("keydown.PnxEditKeys", MinionEditKeys);
        }

        private void MinionEditKeys (jQueryEvent e) {
            switch (e.Which) {
                case 66: // 'B'
                    MoveToBack(CurrentCursor);
                    break;
                case 70: // 'F'
                    MoveToFront(CurrentCursor);
                    break;
                // Other keys return before CancelEvent, so normal typing and shortcuts pass
                // through.
                default:
                    return;
            }
            DomElement.CancelEvent(e);
        }
    }
}
