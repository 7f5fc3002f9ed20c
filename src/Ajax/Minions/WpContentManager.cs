using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Html;
using System.Runtime.CompilerServices;
using Support;
using Support.Classes;
using jQueryApi;
using BelriniaDollops;
using WelteTix;
using Awaiter;

namespace WelteTix {
public class WpContentManager : MiManager {

    private const string ClassCss = @"
#content div.entry img {
    padding: 0;
}
        ";

    #region Constructor
    readonly string _pgSrc;
	readonly RegularExpression _rxTags;

	public WpContentManager(jQueryObject pg) {
                Dirt.FrontUrl = "/";
                Css.AddStyleOnce(typeof(WpContentManager).FullName, ClassCss);
        // Captured before any setup so WpTagsToComments can tell which bracket tags already appear
        // in the rendered page.
        _pgSrc = pg.GetHtml();
        // Global and non-greedy, so "[a] x [b]" yields "[a]" and "[b]" as separate matches,
        // brackets included.
        _rxTags = (RegularExpression)Script.Literal(@"/(\[.*?\])/g");
		ForceRichText = false;

		// Row key is the page id taken from the body's classes
		PageRowKey = jQuery.FromObject(Document.Body).GetAttribute("class")
            .ReplaceRegex((RegularExpression)Script.Literal(@"/^[\s\S]*page-id-(\d+)[\s\S]*$/"), "$1");
		// Setup
        MicroMinion.BackOfficeAt(pg);
		 SetFrame(pg);
		Support.Classes.DomElement.Defer(ConfigMinions);

        // Cancel mouse-downs and edit the html on double-clicks that start on the document element
        Element.MouseDown(Support.Classes.DomElement.CancelEvent)
            .Bind("dblclick", delegate(jQueryEvent e) { 
                Support.Classes.DomElement.CancelEvent(e);
                HtmlEdit(Element); 
            });
	}
    #endregion Constructor

    #region Public static methods

    [PreserveName, PreserveCase]
    public static void Minions() {
        jQuery.OnDocumentReady(delegate {
			var edpage = jQuery.Select("#content div.entry");
            // Editing starts only when the entry content and the admin bar are both present.
            if ((edpage.Length > 0) && (jQuery.Select("div#wpadminbar").Length > 0)) {
                new WpContentManager(edpage);
            }
        });
    }
    protected override void LoadMinionsAw(Await awp) {
        var aw = new Await();
        aw
			.HandleDl("Ajax Load Error", Await.RethrowAw)
			.AddAw(Wp.GetPageAw, PageRowKey)
			.AddDx(awx => {
				var res = (WpPostResult)awx.Result;

				// prepare HTML for MiHtml
				var html = WpTagsToComments(res.content);
				MiHtml = html;

                // Adjust markup
                WpReFormat(Element);

				Support.Classes.DomElement.Trigger("BackOfficeDoneEv");
			});
		aw.Commit(awp);
    }
    protected override void SaveMinionsAw(Await awp) {
		Debug.Assert(Element != null, "Saving minion with null Element");
        // The awaiter is still completed so the chain continues without writing.
        if (NoSave) {
            awp.Done();
            Inform.Warn("Not saving due to NoSave");
		} else {
			// save as html
			var html = LastLoadedHtml;
			if (html != null) {
                // Restore original tags
                           html = WpCommentsToTags(html);

                // Finally put html & update db
                Wp.PutPageAw(awp, PageRowKey, html);
            
            Inform.Debug("Saving page [{0}]", PageRowKey);
            }
        }
    }

    #endregion Public static methods
    
    #region Public methods

    /// <summary>
    /// Replaces [smartload tags] with HTML comments so they are not understood by WP.
    /// Leaves any tags in the original html intact.
    /// </summary>
    public string WpTagsToComments(string txt) {
        var ntxt = txt;
        // The regex is global, so Exec resumes from LastIndex. Resetting it keeps an earlier call
        // from skipping matches. The loop ends when Exec returns null.
        _rxTags.LastIndex = 0;

		var tagMatch = _rxTags.Exec(txt);
		while (tagMatch != null) {
            // must not already have tag in original html
            if (_pgSrc.IndexOf(tagMatch[1]) < 0 && ntxt.IndexOf("<!--[" + tagMatch[1] + "]-->") < 0) {
                ntxt = ntxt.Replace(tagMatch[1], "<!--[" + tagMatch[1] + "]-->");
            }
			tagMatch = _rxTags.Exec(txt);
		}
        return ntxt;
    }    
    /// <summary>
    /// Restores [serializedTag] from <!--[serializedTag]-->
    /// </summary>
	public static string WpCommentsToTags(string txt) {
        // Inverse of WpTagsToComments: "<!--[[gallery]]-->" becomes "[gallery]".
        return txt.ReplaceRegex((RegularExpression)Script.Literal(@"/<!--\[(\[.*?\])\]-->/g"), "$1");
	}

	public static void WpReFormat(jQueryObject el) {
		// Remember, we're dealing with articles here. No body, form or html qd tags.
        el.Contents().Each(delegate(int i, Element domEl) {
			var e = jQuery.FromElement(domEl);
			// Text nodes have no TagName, so they fall back to their node type, 3.
			var tag = (domEl.TagName ?? domEl.NodeType.ToString()).ToLowerCase();

            switch (tag) {
            case "br":
                e.Remove();
                return;
			case "3":	// plain old text
				var txt = e.GetText().Trim();
				// Non-blank text is wrapped in a paragraph, and whitespace-only nodes are dropped.
				if (!string.IsNullOrEmpty(txt)) {
					e.ReplaceWith(jQuery.FromHtml("<p/>").Html(txt));
				} else {
					e.Remove();
				}
				return;
            default:
                break;
            }
            if (e.Is("h2.entry-title")) {		// Title is set separately
                e.Remove();
            } else if (e.Is("p:has(a.post-edit-link)")) {
                e.Remove();
            }
		});
	}
    #endregion Public methods
}
}
