/*
 * A manager over the document body that skips collection, defers ConfigMinions, and whose load and
 * save do nothing.
 */
using System.Html;
using jQueryApi;
using Support;
using Awaiter;

namespace WelteTix {
    public class BodyManager : MiManager {
        public BodyManager() {
            NoCollect = true;
            SetFrame(jQuery.FromElement(Document.Body));
            Defer(ConfigMinions);
        }

        protected override void LoadMinionsAw(Await awp) {
        }

        protected override void SaveMinionsAw(Await awp) {
        }
    }
}
