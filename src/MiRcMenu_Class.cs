/*
 * Builds the custom right-click menu for minions. The container is created once in
 * AddRightClickMenu and reused. On each unmodified right click, the item list is rebuilt from
 * CtxMenuItems, filtered by PropMap flags computed from the element's float, position and tag, and
 * shown at the pointer over a glass layer. Choosing an item hides the menu, runs its handler,
 * wakes the cursor and saves the minions; clicking the glass only hides the menu.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Html;
using jQueryApi;
using Support;
using Support.Classes;
using PnxDollops;
using ThemeChain;
using Awaiter;
using Uri = Support.Uri;

namespace WelteTix
{
    public class MiRcMenu: MiProperties
    {
        private const string ClassCss = @"
.PnxRCDiv {
    position: absolute;
    margin: 0;
    padding: 0;
    border: 1px solid #BBB;
    background: #EEE;
	-webkit-border-radius: 7px;
	-moz-border-radius: 7px;
	border-radius: 7px;
	-moz-box-shadow: 1px 1px 10px 4px #444;
	-webkit-box-shadow: 1px 1px 10px 4px #444;
	box-shadow: 1px 1px 10px 4px #444;
    text-shadow: none;
}
.PnxRCMenu {
    margin: 0;
    padding: 5px 0;
    list-style: none;
}
.PnxRCMenu li {
    display: block;
    margin: 2px 4px;
    padding: 0 12px;
    color: black;
    font-size: 10pt;
    font-family: helvetica, arial;
    list-style: none;
}
.PnxRCMenu li.Inactive {
    opacity: .4;
}
.PnxRCMenu li:hover {
    background: #FFF;
    cursor: default;
	-webkit-border-radius: 3px;
	-moz-border-radius: 3px;
	border-radius: 3px;
}
.PnxRCMenu li.Inactive:hover {
    background: transparent;
}
.PnxRCDiv p {
    margin: 2px;
    padding: 0;
    font-size: 8pt;
    font-family: helvetica, arial;
    text-align: center;
    border-top: 1px solid #BBB;
    cursor: default;
}
        ";

        private jQueryObject _div;
        private jQueryObject _menu;
        /// <summary>
        /// Tag names that count as text for the "istext" flag, which makes "html edit" appear.
        /// </summary>
        private readonly List<string> _isTextList = new List<string> { "p", "div", "li", "td" };
        /// <summary>
        /// Copy of ContextMenuItems taken in AddRightClickMenu. WriteMenu iterates it, so it must
        /// be set before the first right click.
        /// </summary>
        protected Dictionary<string,jQueryEventHandler> CtxMenuItems;

        /// <summary>
        /// Keys are menu labels. WriteMenu also accepts "id::label" keys, using the id for the
        /// visibility and gray lookups and the label as the displayed text.
        /// </summary>
        protected virtual Dictionary ContextMenuItems {
            get {
                return new Dictionary<string,jQueryEventHandler> {
                    { "properties"                     , ShowPropertiesEv },
                    { "lift from page"                 , LiftFromPage     },
                    { "flatten onto page"              , FlattenToPage    },
                    { "float left"                     , DoFloatLeft      },
                    { "float right"                    , DoFloatRight     },
                    { "unfloat"                        , DoUnFloat        },
                    { "move to front"                  , MoveToFront      },
                    { "move to back"                   , MoveToBack       },
                    { "delete"                         , DeleteMinion     },
                    { "html edit"                      , HtmlEditEv       }
                };
            }
        }

        /// <summary>
        /// Maps a label to the PropMap flag that must be true for the item to show. Labels without
        /// an entry, such as properties and delete, always show. Every value must be a PropMap key.
        /// </summary>
        protected virtual Dictionary VisibleMenuOptions {
            get {
                return new Dictionary {
                    { "lift from page",      "liftable"        },
                    { "flatten onto page",   "flattenable"     },
                    { "float left",          "floatable-left"  },
                    { "float right",         "floatable-right" },
                    { "unfloat",             "floated"         },
                    { "move to front",       "orderable"       },
                    { "move to back",        "orderable"       },
                    { "html edit",           "istext"          }
                };
            }
        }

        /// <summary>
        /// Same shape as VisibleMenuOptions, but a false flag shows the item as Inactive with no
        /// click handler. Empty by default.
        /// </summary>
        protected virtual Dictionary GrayedMenuOptions {
            get {
                return new Dictionary( );
            }
        }

        /// <summary>
        /// Flags come from computed styles. For example, a static div floated left gives floated,
        /// floatable-right, liftable and istext true, and floatable-left, flattenable and orderable
        /// false. The menu then offers lift, float right, unfloat and html edit, plus properties
        /// and delete.
        /// </summary>
        protected virtual Dictionary<string,bool> PropMap (jQueryObject el) {
            string css = el.GetCSS("float");
            string pos = el.GetCSS("position");
            return new Dictionary {
                { "none",                 false                                                  },
                { "orderable",            el.GetCSS("position") == "absolute"                    },
                { "floated",              new List<string> { "right", "left" }.Contains(css)     },
                { "floatable-left",       css != "left" && pos != "absolute"                     },
                { "floatable-right",      css != "right" && pos != "absolute"                    },
                { "liftable",             pos != "absolute"                                      },
                { "flattenable",          pos == "absolute"                                      },
                { "istext",               _isTextList.Contains(el[0].TagName.ToLowerCase())      }
            };
        }

        protected void AddRightClickMenu () {
            Css.AddStyleOnce(typeof(MiRcMenu).FullName, ClassCss);
            CtxMenuItems = ContextMenuItems;

            // The container stays detached until a right click appends it to the body.
            _div = jQuery.FromHtml("<div class='PnxRCDiv AboveGlass'/>");
            _menu = jQuery.FromHtml("<ul class='PnxRCMenu'/>").AppendTo(_div);
            jQuery.FromHtml(string.Format("<p><img src='{0}' "
                                          + "style='float:right;width:20px;margin:2px;margin-top:-6px;' "
                                          + "title='did ya know?'>shift-right-click<br>for browser menu</p>",
                                          Uri.Join(Grass.WelteTixUrl, "images/DidYaKnow.png")))
                  .AppendTo(_div);
        }

        private void WriteMenu () {
            jQueryObject jCursor = CurrentCursor;
            // The list is rebuilt on every open so that the items and their click handlers match
            // the current element.
            _menu.Empty();

            Dictionary<string,bool> PropMap       = this.PropMap(jCursor);
            Dictionary<string,string> VisibleMap  = this.VisibleMenuOptions;
            Dictionary<string,string> GrayedOptns = this.GrayedMenuOptions;

            foreach (var item in CtxMenuItems) {
                string[] split    = item.Key.Split("::");
                string name       = split.Length > 1 ? split[1] : split[0];
                string needPropId = VisibleMap.ContainsKey(split[0]) ? VisibleMap[split[0]] : null;
                // An item shows when it has no visibility rule or its flag is true. It is then
                // enabled or grayed by the same test against GrayedMenuOptions.
                if (needPropId == null || PropMap[needPropId]) {
                    var joLi = jQuery.FromHtml("<li/>")
                               .AppendTo(_menu)
                               .Html(name);
                    needPropId = GrayedOptns.ContainsKey(split[0]) ? GrayedOptns[split[0]] : null;
                    if (needPropId == null || PropMap[needPropId]) joLi.RemoveClass("Inactive").Click(MenuFunc(item.Value));
                    else joLi.AddClass("Inactive");
                }
            }
        }

        /// <summary>
        /// Every action, including the asynchronous delete, is followed here by a save;
        /// DeleteMinion saves again after its own removal.
        /// </summary>
        private jQueryEventHandler MenuFunc (jQueryEventHandler fn) {
            return e => {
                // Detach rather than Remove keeps the reusable container and its jQuery data for
                // the next open.
                _div.Detach();
                Cluster.GlassOff(true);
                fn(e);
                CursorWake();
                SaveMinionsAw(Await.AsyncAw);
            };
        }

        /// <summary>
        /// Handler given to Cluster.Glass in OnRightClickEv; it closes the menu without running an
        /// item or saving.
        /// </summary>
        private void HideRcMenu (jQueryEvent e) {
            _div.Detach();
            Cluster.GlassOff(true);
            CursorWake();
        }

        public void OnRightClickEv (jQueryEvent e) {
            // Shift, Alt or Ctrl right clicks return untouched so the browser's own menu opens, as
            // the footer hint says.
            if (!e.ShiftKey && !e.AltKey && !e.CtrlKey) {
                // The cursor sleeps while the menu is open, and both close paths call CursorWake.
                CursorSleep();
                DomElement.CancelEvent(e);
                Cluster.Glass(HideRcMenu);
                WriteMenu();
	            _div.AppendTo(Document.Body);
	            // Offset so the pointer lands inside the menu: a click at page 400,300 puts it at
	            // left 370, top 285.
	            _div.CSS(new Dictionary(
                                "top" , e.PageY - 15,
                                "left", e.PageX - 30
	                         ));
            }
        }
    }
}
