/*
 * Groups minion elements under one managing element. ConfigMinions marks that element with the
 * manager class and stores the manager in its data. Unless NoCollect is set, it then minionizes
 * every minion-class descendant. The static helpers find a manager by walking up from any element,
 * so other code can re-collect or save without holding a reference.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using jQueryApi;
using Support;
using Support.Classes;
using Awaiter;

namespace WelteTix {
    public class MiManager : MiMceEdit {
        public const string ManagerClass = "MiManager";
        public const string DotManagerClass = "." + ManagerClass;
        protected const string MgrKey = ManagerClass;

        /// <summary>
        /// Elements recorded by RecordMinion, kept without duplicates; SetFrame clears it.
        /// </summary>
        private readonly List<jQueryObject> _minions = new List<jQueryObject>();

        protected bool NoCollect;

        protected jQueryObject Frame;

        protected override void ConfigMinions() {
            base.ConfigMinions();
            // The class and the data entry are what GetManager looks for, so both are set before
            // collection.
            Element.AddClass(ManagerClass).Data(MgrKey, this);
            if (!NoCollect)
                ReCollect(Element);
        }

        private void ReCollect(jQueryObject el) {
            jQuery.Select(DotMinionClass, el).Plugin<MinionPlugin>().Minionize(this);
        }

        /// <summary>
        /// Re-collects el's minions into whichever manager encloses it, and does nothing if there
        /// is none.
        /// </summary>
        public static void ReCollectIn(jQueryObject el) {
            var mm = GetManager(el);
            if (mm != null) {
                mm.ReCollect(el);
            }
        }

        /// <summary>
        /// Rebinds the manager to a new frame: it forgets the recorded minions, points Element and
        /// Frame at the frame, then loads.
        /// </summary>
        protected void SetFrame(jQueryObject frame) {
            _minions.Clear();
            Debug.Assert(frame != null, "frame not null");
            Element = Frame = frame;
            LoadMinionsAw(Await.AsyncAw);
        }

        public MiManager RecordMinion(jQueryObject el) {
            if (!_minions.Contains(el)) _minions.Add(el);
            return this;
        }

        public MiManager UnRecordMinion(jQueryObject el) {
            _minions.Remove(el);
            return this;
        }

        public static void Save(jQueryObject el) {
            var mm = GetManager(el);
            if (mm != null) {
                mm.SaveMinionsAw(Await.AsyncAw);
            }
        }

        /// <summary>
        /// Returns null in three cases: el is null or empty (logged), no ancestor-or-self carries
        /// the manager class (silent), or that element holds no manager in its data (logged).
        /// </summary>
        public static MiManager GetManager(jQueryObject el) {
            if (el == null || el.Length < 1) {
                Inform.Error("WelteTix.MiManager.GetManager error");
                return null;
            }
            var mgr = el.Closest(DotManagerClass);
            if (mgr.Length < 1) return null;
            var m = (MiManager) mgr.GetDataValue(MgrKey);
            if (m == null) Inform.Error("WelteTix.MiManager.GetManager error");
            return m;
        }
    }
}
