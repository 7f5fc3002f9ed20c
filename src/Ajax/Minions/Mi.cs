/*
 * Turns selected elements into editable minions and back, keeping an undo snapshot in jQuery data
 * under UndoKey. Minionize first snapshots each element's class and style attributes plus an undo
 * callback, then clears any ".Mi" handlers. It then adds the manager's classes, handlers and
 * IsMinion flag and hands the element to the manager to record and make draggable. UnMinionize
 * reverses the manager-side work, while MiUndo restores the snapshot and runs its callback.
 * MinionPlugin forwards each call to the matching static extension through AsCurrent.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Html;
using System.Runtime.CompilerServices;
using Support;
using jQueryApi;
using jQueryApi.UI.Widgets;
using WelteTix;

public sealed class MiUndoData {
	public string   Classes;
	public Action<jQueryObject>  FnUnize;
    public string   Styles;
}

[Imported]
public class MinionPlugin : jQueryObject {
	public const string DotEventKey = ".Mi";
	public const string UndoKey     = "MiUndo";
	public const string IsMinionKey = "IsMinion";

    [AlternateSignature]
    public jQueryObject UnMinionize() { return UnMinionize(null); }
    public jQueryObject Minionize(MiManager mim) { return AsCurrent(() => jQueryMinionExtensions.Minionize(mim)); }
    public jQueryObject UnMinionize(MiManager mim) { return AsCurrent(() => jQueryMinionExtensions.UnMinionize(mim)); }
	public jQueryObject MiUndo() { return AsCurrent(() => jQueryMinionExtensions.MiUndo()); }
	public jQueryObject MiUndoSv(Action<jQueryObject> fnUnize) { return AsCurrent(() => jQueryMinionExtensions.MiUndoSv(fnUnize)); }

	public bool MiUndoChanged() { return AsCurrent(() => jQueryMinionExtensions.MiUndoChanged()); }
}
[Mixin("jQuery.fn")]
public static class jQueryMinionExtensions {
    #region Public methods

	public static jQueryObject Minionize(MiManager mim) {
		jQuery.Current.Each(delegate (int i, Element domEl) {
            #region Save undo state
            var el = jQuery.FromElement(domEl);
            var pos = el.GetCSS("position");

			// Position was read before this snapshot, so the saved style predates the relative
			// positioning below. The undo callback passes no manager, so UnMinionize will look one
			// up.
			var minionEl = el.Plugin<MinionPlugin>().MiUndoSv(delegate(jQueryObject unEl) {   // fn to undo minionize
                unEl.Plugin<MinionPlugin>().UnMinionize();
			}).Unbind(MinionPlugin.DotEventKey);
			#endregion Save undo state

			minionEl.AddClass(string.Format("{0} {1}", mim.MinionClass, mim.MinionUniClass))
				.Bind("dblclick"    + MinionPlugin.DotEventKey, mim.EditMinionEv)
				.Bind("contextmenu" + MinionPlugin.DotEventKey, mim.OnRightClickEv)
				.Data(MinionPlugin.IsMinionKey, true);

			// Any position other than absolute, including static or fixed, becomes relative.
			if (pos != "absolute") el.CSS(new Dictionary("position", "relative"));

			// This handler is bound in the ".Mi" namespace, so UnMinionize's unbind removes it
			// along with the others.
			if (mim.NoDrag) el.Bind("mousedown" + MinionPlugin.DotEventKey, Support.Classes.DomElement.CancelEvent);
			
			mim.RecordMinion(el).MakeDraggableMinion(el);
		});
		return jQuery.Current;
	}
	public static jQueryObject UnMinionize(MiManager mim) {
		// The undo callback from Minionize arrives here with null, so the manager is found from
		// the current set.
		if (mim == null) mim = MiManager.GetManager(jQuery.Current);
		Debug.Assert(mim != null, "UnMinionize() null manager");
		mim.CursorOff();
        jQuery.Current.Each(delegate(int i, Element domEl) {
            var el = jQuery.FromElement(domEl);
			mim.UnRecordMinion(el);
			
			// Unbinding by the ".Mi" namespace removes only handlers Minionize added, leaving
			// other handlers bound.
			el.Unbind(MinionPlugin.DotEventKey).Plugin<Jewl>().Draggable("destroy")
                .RemoveClass(string.Format("{0} {1}", mim.MinionClass, mim.MinionUniClass))
				.RemoveData(MinionPlugin.IsMinionKey);
        });
		return jQuery.Current;
	}

	public static jQueryObject MiUndo() {
		var dx = (MiUndoData)jQuery.Current.GetDataValue(MinionPlugin.UndoKey);
        if (dx != null) {			
		    // Both attributes are blanked first so the restore replaces the minion classes and
		    // inline styles instead of merging with them.
		    jQuery.Current
			    .Attribute("class", "")
			    .Attribute("style", "");
            jQuery.Current.Attribute("class", dx.Classes);
            Support.Classes.Css.Fill(jQuery.Current, dx.Styles);
			// custom fn
			if (dx.FnUnize != null) dx.FnUnize(jQuery.Current);
		}
		return jQuery.Current;
	}
	public static jQueryObject MiUndoSv(Action<jQueryObject> fnUnize) {
		// Save undo state
		return (jQuery.Current.GetDataValue(MinionPlugin.UndoKey) == null) 
			? jQuery.Current.Data(MinionPlugin.UndoKey, MiNewUndo(jQuery.Current, fnUnize)) 
			: jQuery.Current;
	}
    public static bool MiUndoChanged() {
		// Compare current state to undo state
		//     usually called after minionize
		var dxNow = MiNewUndo(jQuery.Current, null);
		var dxUndo = (MiUndoData)jQuery.Current.GetDataValue(MinionPlugin.UndoKey);
		// Classes from both states go through FilterWordsRx with this "ui-" pattern before
		// comparing. With no stored snapshot the result is false.
		var rx = (RegularExpression)Script.Literal(@"/ui-[-a-z]+/gi");
		return dxUndo != null 
			&& ((dxNow.Styles != dxUndo.Styles)
				|| (Support.Classes.Strings.FilterWordsRx(dxNow.Classes, rx)
					!= Support.Classes.Strings.FilterWordsRx(dxUndo.Classes, rx))
			);
    }
	private static MiUndoData MiNewUndo(jQueryObject el, Action<jQueryObject> fnUnize) { 
		var dx = new MiUndoData();

		// Absent attributes are stored as empty strings, so absent and empty compare equal.
		dx.Classes
			= el.GetAttribute("class") ?? "";
		dx.Styles
			= el.GetAttribute("style") ?? "";
		dx.FnUnize = fnUnize;
		
		return dx;
	}
    #endregion Public methods
}
