using System.Text.RegularExpressions;
using Xunit;

namespace WelteTix.Tests {
    public class JobTests {
        /// <summary>
        /// Script expression spliced into js actions; tests append a member access or call to it.
        /// </summary>
        const string Manager = "WelteTix.MiManager.GetManager(jQuery('#content div.entry'))";

        /// <summary>The post as WordPress holds it after the actions.</summary>
        static string Saved(string output) {
            // Taking the last "> page" means only the final save counts when a run saves more than
            // once; with no page action, LastIndexOf gives -1 and Substring throws, failing the
            // test.
            return output.Substring(output.LastIndexOf("> page"));
        }

        [Fact]
        public void OpenPageReformatsThePostAndCollectsMinions() {
            var output = Browse.Run("dump\n");
            Assert.Contains("<div class=\"entry MinionFrame MiManager\">", output);
            Assert.Contains("<p>Some bare text.</p>", output);
            Assert.Contains("<!--[[gallery id=\"1\"]]-->", output);
            Assert.Contains("<div class=\"Minion\" style=\"position: absolute; top: 10px; left: 500px; width: 150px; height: 60px;\">A box to lift", output);
            Assert.Matches("<li class=\"Minion Mi-\\d+-iM\"", output);
            // Skipping everything before the dump action makes these checks see only the
            // reformatted post.
            var frame = output.Substring(output.IndexOf("> dump"));
            Assert.DoesNotContain("<br>", frame);
            Assert.DoesNotContain("entry-title", frame);
            Assert.DoesNotContain("post-edit-link", frame);

            var visitor = Browse.Run("dump\n", "--visitor");
            Assert.Contains("<h2 class=\"entry-title\">Post 2</h2>", visitor);
            Assert.DoesNotContain("MinionFrame", visitor);
        }

        [Fact]
        public void CursorFramesTheHoveredMinion() {
            var output = Browse.Run("hover p.Minion\nleave p.Minion\nhover span.NotMinion\n");
            Assert.Contains("> hover p.Minion\nshows div.BelriniaCursorA.MiControl: 300x40", output);
            Assert.Contains("> leave p.Minion\ngone div.BelriniaCursorA.MiControl", output);
            // Having no action prefix, this assertion matches the 200x80 BelriniaPlain cursor
            // anywhere in the transcript, unlike the two above, which are tied to their actions.
            Assert.Contains("shows div.BelriniaCursorA.MiControl.BelriniaPlain: 200x80", output);
        }

        [Fact]
        public void RightClickMenuShowsItemsUnlessAModifierIsHeld() {
            var output = Browse.Run("rightclick p.Minion shift\nrightclick p.Minion\nclick .PnxGlass\n");
            Assert.Contains("> rightclick p.Minion\nshows div.PnxGlass: \nshows div.PnxRCDiv.AboveGlass: properties | lift from page | float left | float right | delete | html edit | shift-right-click | for browser menu", output);
            // The shifted click echoes as "> rightclick p.Minion shift", which the searched text
            // with its newline doesn't match, so the slice ends at the plain click and covers the
            // shifted one, which must have shown no menu.
            Assert.DoesNotContain("PnxRCDiv", output.Substring(0, output.IndexOf("> rightclick p.Minion\n")));
            Assert.Contains("> click .PnxGlass\ngone div.PnxGlass\ngone div.PnxRCDiv.AboveGlass", output);
        }

        [Fact]
        public void LiftAndFlattenAreSaved() {
            var output = Browse.Run("rightclick li.Minion\nclick \"lift from page\"\npage\n");
            Assert.Matches("<li class=\"Minion\" style=\"top: \\d+px; left: \\d+px; position: absolute; z-index: 1;\">An item</li>", Saved(output));
            output = Browse.Run("rightclick div.ui-draggable\nclick \"flatten onto page\"\npage\n");
            Assert.Contains("<div class=\"Minion\" style=\"width: 200px; height: 80px; top: 0px; left: 0px; position: relative;\">An absolute note", Saved(output));
        }

        [Fact]
        public void FloatFromTheMenuAndTheCursor() {
            var output = Browse.Run("rightclick p.Minion\nclick \"float right\"\npage\nhover p.Minion\nclick #CX1\ndump p.Minion\nrightclick p.Minion\nclick \"unfloat\"\npage\n");
            // The float right from the menu adds an 8px left margin; the dump after the #CX1 click
            // shows float left with an 8px right margin, and after unfloat the save keeps only
            // position relative.
            Assert.Contains("position: relative; float: right; margin-left: 8px;\">Welcome", output);
            Assert.Contains("position: relative; float: left; margin-right: 8px;\">Welcome", output);
            Assert.Contains("<p class=\"Minion\" style=\"width: 300px; height: 40px; position: relative;\">Welcome", Saved(output));
        }

        [Fact]
        public void MoveToBackAndFront() {
            var output = Browse.Run("rightclick div.ui-draggable\nclick \"move to back\"\npage\nhover div.ui-draggable\nkey F\npage\n");
            var back = output.Substring(output.IndexOf("> click \"move to back\""));
            Assert.StartsWith("<div class=\"Minion\" style=\"position: absolute; top: 120px", back.Split('\n')[2]);
            // A separate run presses key 70 on the hovered note and expects the note right after
            // the gallery comment in the dump.
            Assert.Matches("gallery id=\"1\"\\]\\]--><div class=\"Minion Mi-\\d+-iM ui-draggable\"", Browse.Run("hover div.ui-draggable\nkey 70\ndump\n"));
        }

        [Fact]
        public void DeleteAsksFirst() {
            var output = Browse.Run("rightclick li.Minion\nclick \"delete\"\nclick .PnxPopCancel\npage\nrightclick li.Minion\nclick \"delete\"\nclick .PnxPopOk\npage\n");
            Assert.Contains("shows div.PnxPop.BelriniaPop.AboveGlass.PnxPopHasButtons.ui-draggable: delete for sure? | OK | Cancel", output);
            // Taking 2000 characters from the first "> page" covers the save after Cancel, which
            // must still hold the item; Substring throws if fewer characters follow.
            Assert.Contains("An item", output.Substring(output.IndexOf("> page"), 2000));
            Assert.Contains("<ul></ul>", Saved(output));
        }

        [Fact]
        public void DoubleClickEditsInCkEditorOrTinyMce() {
            var output = Browse.Run("dblclick img.Minion\ndblclick li.Minion\nclick .PnxPopCancel\ndblclick li.Minion\ntype .cke_editor <b>Bold</b> item\nclick .PnxPopOk\npage\n");
            // No PnxPop may appear before the item is double-clicked, so the image's double click
            // opens no popup.
            Assert.DoesNotContain("PnxPop", output.Substring(0, output.IndexOf("> dblclick li.Minion")));
            Assert.Contains("<li class=\"Minion\" style=\"position: relative;\"><b>Bold</b> item</li>", Saved(output));

            // With ForceRichText set, TinyMCE opens; on save, x/y becomes /x/y and ../up becomes
            // /up, while /abs.png and #top stay as typed, even though the edit is closed by
            // clicking the glass.
            output = Browse.Run("js " + Manager + ".ForceRichText = true\ndblclick p.Minion\n"
                + "type textarea.MyTinyMce <a href=\"x/y\">x</a><a href=\"../up\">u</a><img src=\"/abs.png\"><a href=\"#top\">t</a>\nclick .PnxGlass\npage\n");
            Assert.Contains("shows table.mceLayout.AboveGlass: TinyMCE", output);
            Assert.Contains("<a href=\"/x/y\">x</a><a href=\"/up\">u</a><img src=\"/abs.png\"><a href=\"#top\">t</a></p>", Saved(output));
            Assert.DoesNotContain("PnxGlass", Saved(output));
        }

        [Fact]
        public void HtmlEditShowsTheTidiedHtmlAndSaves() {
            // The typed text carries a leading and a trailing space, which the saved item no
            // longer has.
            var output = Browse.Run("rightclick li.Minion\nclick \"html edit\"\ntype .ace_editor  <em>Edited</em> \nclick .PnxPopOk\npage\n");
            Assert.Contains("HtmlEdit.PnxPopHasButtons: x | [An item\n] | OK | Cancel", output);
            Assert.Contains("<li class=\"Minion\" style=\"position: relative;\"><em>Edited</em></li>", Saved(output));
        }

        [Fact]
        public void HtmlEditSaysWhenTheTidyFails() {
            using var site = new WordPress.Site(System.IO.Path.Combine(System.AppContext.BaseDirectory, "posts"), 0, System.IO.TextWriter.Null);
            using var browser = Browse.Start("--site", site.Url);
            // Waits until the browser reports it has opened; if output ends first, ReadLine gives
            // null and the test fails with an exception instead of looping.
            while (!browser.StandardOutput.ReadLine().StartsWith("opened")) { }
            // Shutting the site down before the double click means the edit can't reach the
            // server, which the popup reports.
            site.Dispose();
            browser.StandardInput.Write("dblclick div.entry\n");
            browser.StandardInput.Close();
            Assert.Contains("connection to server failed - try again | OK", Browse.Finish(browser));
        }

        [Fact]
        public void DragMovesMinionsAndEscapePutsThemBack() {
            // The note starts at top 120, left 40, so a drag of 30 right and 20 down saves top
            // 140, left 70. After the escaped drag the paragraph shows margin-top 16px; the next
            // 10, 5 drag saves margin-left 10px and margin-top 21px, that is 16 + 5.
            var output = Browse.Run("drag div.ui-draggable 30 20\ndrag p.Minion 10 5 esc\ndump p.Minion\ndrag p.Minion 10 5\npage\n");
            Assert.Contains("style=\"width: 300px; height: 40px; position: relative; margin-left: 0px; margin-right: 0px; margin-top: 16px;\">Welcome", output);
            Assert.Contains("top: 140px; left: 70px;\">An absolute note", Saved(output));
            Assert.Contains("position: relative; margin-right: 0px; margin-left: 10px; margin-top: 21px;\">Welcome", Saved(output));

            output = Browse.Run("js " + Manager + ".MakeDraggablePlain(jQuery('span.NotMinion'))\ndrag span.NotMinion 5 5\npage\n");
            Assert.Contains("<div class=\"Minion m-a\" style=\"top: 120px; left: 40px;\">An absolute note", Saved(output));
        }

        [Fact]
        public void ResizeWithTheSizeButton() {
            var output = Browse.Run("hover p.Minion\ndrag .BelriniaSizeBtn 20 10\npage\n");
            // Dragging the size button by 20, 10 grows the 300x40 paragraph to 320x50, both on the
            // cursor and in the saved style.
            Assert.Contains("shows div.BelriniaCursorA.MiControl: 320x50", output);
            Assert.Contains("style=\"position: relative; width: 320px; height: 50px;\">Welcome", Saved(output));
        }

        [Fact]
        public void PropertiesPopupShowsAndAppliesStyles() {
            // The dump after key 13 in #MxxEnter shows the typed color appended to the style;
            // #MxxPos then makes the paragraph absolute at z-index 1.
            var output = Browse.Run("hover p.Minion\nmousedown .BelriniaPropBtn\nclick #MxxDn\ntype #MxxEnter color: red\nkey 13 #MxxEnter\ndump p.Minion\nclick #MxxPos\ndump p.Minion\n");
            Assert.Matches("shows div.PnxPop.BelriniaPop.AboveGlass.MicroMinion.ui-draggable: tag: P \\| absolute \\| dict \\| expose \\| reset \\| \\[\\] \\| class: \\| Minion Mi-\\d+-iM BelriniaCursorMinion \\| \\[div#content > div.entry", output);
            Assert.Contains("position: relative; color: red;\">Welcome", output);
            Assert.Contains("position: absolute; z-index: 1;", output);

            // With BackOffice stored as true, the non-minion paragraph offers minionize, and
            // #MxxMniz gives it the unique Mi- class and position relative.
            output = Browse.Run("rightclick \"A plain paragraph [sic].\"\nclick #MxxMniz\ndump\n", "--storage", "BackOffice=true");
            Assert.Contains("tag: P | minionize | relative |", output);
            Assert.Matches("<p class=\"Minion Mi-\\d+-iM\" style=\"position: relative;\">A plain paragraph", output);

            // The admin bar text shows decoded in the popup but stays escaped in the dump, and
            // after #MxxReset its style and class are empty.
            output = Browse.Run("js jQuery('#wpadminbar').Html('1 &lt; 2 &lt;b&gt;')\njs jQuery('body').Trigger('BackOfficeOnEv')\n"
                + "rightclick #wpadminbar\nclick #MxxPos\nrightclick #wpadminbar\nclick #MxxReset\ndump #wpadminbar\n");
            Assert.Contains("content: | 1 < 2 <b> | display", output);
            Assert.Contains("expose | reset | [] | [div#wpadminbar] | [div#wpadminbar {top: 0px; left: 0px; position: relative;}]", output);
            Assert.Contains("<div id=\"wpadminbar\" style=\"\" class=\"\">1 &lt; 2 &lt;b&gt;</div>", output);
        }

        [Fact]
        public void BackOfficeTurnsOnAndOff() {
            var output = Browse.Run("rightclick \"A plain paragraph [sic].\"\njs jQuery('body').Trigger('BackOfficeOnEv')\nrightclick \"A plain paragraph [sic].\"\nclick .PnxGlass\njs WelteTix.MicroMinion.BackOfficeOff()\nrightclick \"A plain paragraph [sic].\"\n");
            // parts[0] is the text before the first right click; parts 1 to 3 follow the clicks
            // before BackOfficeOnEv, after it, and after BackOfficeOff.
            var parts = Regex.Split(output, "> rightclick");
            Assert.DoesNotContain("MicroMinion", parts[1]);
            Assert.Contains("MicroMinion", parts[2]);
            Assert.DoesNotContain("MicroMinion", parts[3]);
        }

        [Fact]
        public void LoadStylesMicroizesAfterADelay() {
            var output = Browse.Run("js WelteTix.MicroMinion.LoadStyles({'#content li': 'color: blue;'})\ndump li\nwait 1500\ndump li\ndump head\n");
            Assert.Contains("<li class=\"Minion Mi-", output);
            Assert.Matches("<li class=\"Minion Mi-\\d+-iM Mxx ui-resizable\" style=\"color: blue;\">", output);
            // The selector-to-declarations map given to LoadStyles must appear in head as a
            // "selector {declarations}" rule.
            Assert.Contains("#content li {color: blue;}", output);
        }

        [Fact]
        public void ClosedSignUnlessNotClosed() {
            Assert.Contains("shows div: Closed for maintenance, | try again soon.", Browse.Run("js WelteTix.Grass.ClosedSign()\n"));
            Assert.DoesNotContain("Closed for", Browse.Run("js WelteTix.Grass.ClosedSign()\n", "--storage", "NotClosed=true"));
        }

        [Fact]
        public void SavingStripsCursorAndRestoresShortcodesOnlyWhenChanged() {
            var output = Browse.Run("rightclick p.Minion\nclick \"properties\"\nclick .PnxGlass\nrightclick p.Minion\nclick \"properties\"\nclick .PnxGlass\nrightclick li.Minion\nclick \"float left\"\npage\n");
            // The slice runs from the second properties click to the li right click, covering an
            // unchanged open-and-close that must not save, while the float left after it does.
            var unchanged = output.Substring(output.LastIndexOf("> click \"properties\""));
            Assert.DoesNotContain("WordPress saved", unchanged.Substring(0, unchanged.IndexOf("> rightclick li.Minion")));
            Assert.Contains("WordPress saved", unchanged);
            var saved = Saved(output);
            Assert.Contains("[gallery id=\"1\"]", saved);
            // The saved post drops unique classes, cursor and draggable classes and HTML comments,
            // and has the gallery shortcode back in brackets.
            Assert.DoesNotMatch("Mi-\\d+-iM|BelriniaCursor|ui-draggable|<!--", saved);
        }

        [Fact]
        public void CallsForPageCode() {
            var output = Browse.Run("js WelteTix.MiTrunk.StripUniClass('Minion Mi-12-iM x')\n"
                + "js " + Manager + ".GetMaxHeight(jQuery('#content div.entry'))\n"
                + "js WelteTix.MiManager.GetManager(jQuery('body'))\n"
                + "js " + Manager + ".SortToEnd(jQuery('#content div.entry'))\ndump\n"
                + "js " + Manager + ".Hide()\ndump #content\njs " + Manager + ".Show()\ndump #content\n"
                + "js jQuery('#content ul').Append('<li class=\"Minion\">New</li>'); WelteTix.MiManager.ReCollectIn(jQuery('#content ul'))\ndump ul\n"
                + "js WelteTix.MiManager.Save(jQuery('#content ul'))\n");
            // StripUniClass drops Mi-12-iM and keeps the other classes; the body has no manager,
            // so GetManager there answers null.
            Assert.Contains("= Minion x", output);
            Assert.Contains("= 200", output);
            Assert.Contains("> js WelteTix.MiManager.GetManager(jQuery('body'))\n= null", output);
            Assert.Contains("<!--[[gallery id=\"1\"]]--><p class=\"Minion", output);
            Assert.Contains("MiManager\" style=\"display: none;\">", output);
            Assert.Matches("<li class=\"Minion Mi-\\d+-iM\" style=\"position: relative;\">New</li>", output);
            // The li added after loading gets a unique class from ReCollectIn, and the text after
            // the last save shows it without that class.
            Assert.Contains("<li class=\"Minion\" style=\"position: relative;\">New</li>", output.Substring(output.LastIndexOf("WordPress saved")));
        }
    }
}
