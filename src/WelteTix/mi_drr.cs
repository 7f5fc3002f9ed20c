/*
 * Drags an element by changing its margins rather than its position, following the element's float
 * direction.
 */
using System;
using System.Collections;
using jQueryApi;
using Awaiter;
using Support;
using Support.Classes;

namespace WelteTix {
    public class DragRelative : DragBase {
        protected int StartMgLf;
        protected int StartMgRt;
        protected int StartMgTp;

        private string _margin = "margin-left";
        private int _direction = 1;

        public DragRelative(jQueryObject el) {
            element = el;
        }

        protected override void MousedownEv(jQueryEvent e) {
            base.MousedownEv(e);
            StartMgTp = Css.Pint(element, "margin-top");
            StartMgLf = Css.Pint(element, "margin-left");
            StartMgRt = Css.Pint(element, "margin-right");
            var fl = element.GetCSS("float");
            // A right-floated element moves by margin-right, so horizontal motion is inverted.
            // With margin-right 20 and mousedown at x 500, StOffsetX is 520; moving to x 480 gives
            // (480-520)*-1 = 40px.
            switch(fl) {
                case "right":
                    _margin = "margin-right";
                    _direction = -1;
                    StOffsetX = e.PageX + StartMgRt;
                    break;
                default:
                    _margin = "margin-left";
                    _direction = 1;
                    StOffsetX = e.PageX - StartMgLf;
                    break;
            }
            StOffsetY = e.PageY - StartMgTp;
        }

        /// <summary>
        /// Both margins are clamped at zero, so a drag never produces negative margins.
        /// </summary>
        protected override void MousemoveEv(jQueryEvent e) {
            mt = Math.Max((e.PageY - StOffsetY), 0);
            mh = Math.Max((e.PageX - StOffsetX) * _direction, 0);
            element.CSS(_margin, mh + "px")
                   .CSS("margin-top", mt + "px");
            base.MousemoveEv(e);
        }

        /// <summary>
        /// Restores all three margins captured at mousedown before the base cancel runs.
        /// </summary>
        protected override void CancelEv(jQueryEvent e) {
            element.CSS(new Dictionary(
                    "margin-left", StartMgLf,
                    "margin-right", StartMgRt,
                    "margin-top", StartMgTp
                ));
            base.CancelEv(e);
        }
    }
}
