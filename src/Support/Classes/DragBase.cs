/*
 * Mouse dragging: Config binds mousedown on the handle, or on the element if there is no handle.
 * Mousedown records the start point and binds mousemove, mouseup and keydown on the document until
 * End unbinds them, calling the start, drag and stop callbacks along the way. Escape sets
 * cancelled before stop runs. Sizor resizes the element by the pointer's travel from the start
 * point and restores the start size on Escape.
 */
using System;
using System.Collections;
using jQueryApi;

namespace Support.Classes {
    /// <summary>Drags by mouse: start, drag and stop callbacks; Escape cancels.</summary>
    public class DragBase {
        public jQueryObject element;
        public Func<jQueryObject> dynamicElement;
        public Action<jQueryEvent> start;
        public Action<jQueryEvent> drag;
        public Action<jQueryEvent> stop;
        public bool cancelled;
        /// <summary>
        /// In Sizor, mt holds the current height and mh the current width.
        /// </summary>
        public int mt;
        public int mh;

        protected int StOffsetX;
        protected int StOffsetY;
        protected jQueryObject Handle;

        public DragBase Config(Action<DragBase> configure) {
            configure(this);
            var handle = Handle ?? element;
            // Unbinding first means a second Config on the same handle replaces its mousedown
            // handler rather than adding another.
            Destroy(handle);
            handle.Bind("mousedown.DragBase", MousedownEv);
            return this;
        }

        public static void Destroy(jQueryObject el) {
            el.Unbind(".DragBase");
        }

        protected virtual void MousedownEv(jQueryEvent e) {
            if (dynamicElement != null) element = dynamicElement();
            cancelled = false;
            // Preventing the default stops the browser's own mousedown behaviour, such as starting
            // a text selection.
            Actor.CancelEvent(e);
            StOffsetX = e.PageX;
            StOffsetY = e.PageY;
            // The move, up and key handlers go on the document, so the drag keeps following the
            // pointer after it leaves the handle.
            jQuery.Document.Bind("mousemove.DragBase", MousemoveEv).Bind("mouseup.DragBase", End).Bind("keydown.DragBase", KeydownEv);
            if (start != null) start(e);
        }

        protected virtual void MousemoveEv(jQueryEvent e) {
            if (drag != null) drag(e);
        }

        void KeydownEv(jQueryEvent e) {
            if (e.Which == 27) CancelEv(e);
        }

        protected virtual void CancelEv(jQueryEvent e) {
            cancelled = true;
            End(e);
        }

        void End(jQueryEvent e) {
            // This removes every .DragBase handler on the document, including any bound by another
            // DragBase.
            jQuery.Document.Unbind(".DragBase");
            if (stop != null) stop(e);
        }
    }

    /// <summary>Resizes the element by dragging a handle.</summary>
    public class Sizor : DragBase {
        int _startWidth;
        int _startHeight;

        public Sizor(jQueryObject handle) {
            Handle = handle;
        }

        protected override void MousedownEv(jQueryEvent e) {
            base.MousedownEv(e);
            // Sizes are read after base.MousedownEv, so dynamicElement has already picked the
            // element.
            mh = _startWidth = element.GetWidth();
            mt = _startHeight = element.GetHeight();
        }

        protected override void MousemoveEv(jQueryEvent e) {
            // New size is start size plus pointer travel, floored at 0: start width 200, mousedown
            // at x 500 and mousemove at x 430 gives 130.
            mh = Math.Max(_startWidth + e.PageX - StOffsetX, 0);
            mt = Math.Max(_startHeight + e.PageY - StOffsetY, 0);
            element.CSS(new Dictionary("width", mh, "height", mt));
            base.MousemoveEv(e);
        }

        protected override void CancelEv(jQueryEvent e) {
            // Restores the size before End, so stop sees the element as it was before the drag.
            element.CSS(new Dictionary("width", _startWidth, "height", _startHeight));
            base.CancelEv(e);
        }
    }
}
