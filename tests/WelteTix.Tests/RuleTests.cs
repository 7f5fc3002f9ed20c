/*
 * Drives a scripted page through Browse.Run, which takes newline-separated commands (js,
 * rightclick, click, drag, dump) and returns their text output, then checks that output for the
 * expected markup and menu entries. The last test builds Await chains directly and checks which
 * steps run and how errors reach a handler.
 */
using System;
using System.Collections.Generic;
using Awaiter;
using Xunit;

namespace WelteTix.Tests {
    public class RuleTests {
        /// <summary>
        /// JavaScript expression for the manager of the entry div; tests prefix their js calls with
        /// it.
        /// </summary>
        const string Manager = "WelteTix.MiManager.GetManager(jQuery('#content div.entry'))";

        [Fact]
        public void ShortcodeTagsBecomeCommentsAndBackUnlessThePageShowsThem() {
            var output = Browse.Run("js " + Manager + ".WpTagsToComments('[gallery id=\"1\"] [sic] [caption] [caption]')\n"
                + "js WelteTix.WpContentManager.WpCommentsToTags('<!--[[a]]--> <!--[b]--> [c]')\n");
            // "[gallery id="1"]" becomes "<!--[[gallery id="1"]]-->", both captions are converted,
            // and "[sic]" is left as text.
            Assert.Contains("= <!--[[gallery id=\"1\"]]--> [sic] <!--[[caption]]--> <!--[[caption]]-->\n", output);
            // Only the double-bracket comment "<!--[[a]]-->" turns back into "[a]"; "<!--[b]-->"
            // and the bare "[c]" pass through unchanged.
            Assert.Contains("= [a] <!--[b]--> [c]", output);
        }

        [Fact]
        public void MenuItemsFollowTheElementsState() {
            var output = Browse.Run("rightclick div.ui-draggable\nclick .PnxGlass\nrightclick img.Minion\nclick .PnxGlass\n"
                + "js jQuery('p.Minion').CSS('float', 'right')\nrightclick p.Minion\n");
            Assert.Contains("AboveGlass: properties | flatten onto page | move to front | move to back | delete | html edit |", output);
            Assert.Contains("AboveGlass: properties | lift from page | float left | float right | delete | shift-right-click", output);
            // Once the paragraph floats right, the "float right" entry reads "unfloat" instead.
            Assert.Contains("AboveGlass: properties | lift from page | float left | unfloat | delete | html edit |", output);
        }

        [Fact]
        public void DragOfARightFloatedMinionMovesItsRightMarginAndEscapeRestoresIt() {
            // The right margin starts at 30px, so the first drag 10px left should leave it at
            // 40px.
            var output = Browse.Run("js jQuery('p.Minion').CSS('float', 'right').CSS('margin-right', '30px')\n"
                + "drag p.Minion -10 5\ndump p.Minion\ndrag p.Minion -10 5 esc\ndump p.Minion\n");
            Assert.Contains("float: right; margin-left: 0px; margin-right: 40px; margin-top: 21px;\">", output);
            // Only the text after the last dump is checked: the escaped second drag must leave the
            // margin at 40px.
            Assert.Contains("float: right; margin-left: 0px; margin-right: 40px; margin-top: 21px;\">", output.Substring(output.LastIndexOf("> dump")));
        }

        [Fact]
        public void ResetIsOfferedOnlyWhenMoreThanUiClassesChanged() {
            var output = Browse.Run("rightclick \"A plain paragraph [sic].\"\nclick .PnxGlass\n"
                + "js jQuery(jQuery('#content p')[1]).AddClass('ui-state-hover')\n"
                + "rightclick \"A plain paragraph [sic].\"\nclick .PnxGlass\n"
                + "js jQuery(jQuery('#content p')[1]).CSS('color', 'red')\nrightclick \"A plain paragraph [sic].\"\nclick #MxxReset\ndump\n",
                "--storage", "BackOffice=true");
            // Piece 0 is the output before the first menu, and pieces 1 to 3 follow each
            // right-click in turn.
            var opened = output.Split("> rightclick");
            Assert.DoesNotContain("reset", opened[1]);
            // A change limited to the ui-state-hover class must not bring up reset.
            Assert.DoesNotContain("reset", opened[2]);
            Assert.Contains("expose | reset |", opened[3]);
            // After the inline color is set, clicking reset empties both class and style.
            Assert.Contains("<p class=\"\" style=\"\">A plain paragraph", opened[3]);
        }

        [Fact]
        public void AwaitEndsOnAFailedRequirementAndHandsErrorsToItsHandler() {
            var log = new List<string>();
            var parent = new Await().AddDx(aw => log.Add("parent done"));
            new Await()
                .AddAw((Await aw, bool value) => { aw.Result = value; aw.Done(); }, false)
                .AddAw(Await.RequireResultAw, true)
                .AddDx(aw => log.Add("not reached"))
                .Commit(parent);
            // Each handler's name is put in front of the error as it passes up, giving "Outer:
            // Inner: boom".
            var outer = new Await().HandleDl("Outer", aw => log.Add(aw.Error));
            new Await()
                .HandleDl("Inner", Await.RethrowAw)
                .AddDx(aw => throw new Exception("boom"))
                .AddDx(aw => log.Add("not reached"))
                .Commit(outer);
            Assert.Equal(new[] { "parent done", "Outer: Inner: boom" }, log);
        }
    }
}
