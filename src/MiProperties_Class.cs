/*
 * Shows the info panel for the element under the cursor, deferring the call through
 * DomElement.Defer when the properties menu item fires.
 */
using System.Html;
using jQueryApi;
using Support;
using Support.Classes;
using PnxDollops;
using ThemeChain;

namespace WelteTix
{
    public class MiProperties: MiModify
    {
        protected override void ShowPropertiesEv (jQueryEvent e) {
            DomElement.Defer(
                () => {
                    MicroMinion.ShowInfo(CurrentCursor);
                });
        }
    }
}
