/*
 * Hosts managers inside the test process. Open sends Window output to a fresh StringWriter, loads
 * the given HTML at a URL together with the manager assembly, and then fires ready. Only after
 * that do tests build a manager on an element of the page.
 */
using System;
using System.Html;
using System.IO;
using System.Net.Http;
using jQueryApi;
using Xunit;

namespace WelteTix.Tests {
    /// <summary>Managers hosted in this process: one page at a time, on the stand-in's window.</summary>
    public class StorageTests {
        /// <summary>
        /// Sets only its frame, so its page is read from and written to local storage.
        /// </summary>
        class LocalManager : MiManager {
            public LocalManager(jQueryObject frame) { SetFrame(frame); }
        }

        class UnsavedManager : WpContentManager {
            /// <summary>
            /// NoSave is set after the base constructor has run.
            /// </summary>
            public UnsavedManager(jQueryObject frame) : base(frame) { NoSave = true; }
        }

        static StringWriter Open(string html, string url) {
            var console = new StringWriter();
            // Output is redirected before the page loads, so messages written during loading are
            // captured too.
            Window.Out = console;
            Window.Open(html, url, typeof(MiManager).Assembly);
            Window.Ready();
            return console;
        }

        [Fact]
        public void AManagerWithoutStorageOfItsOwnKeepsItsPageInLocalStorage() {
            // The page is stored as a JSON string, so the markup sits inside quotes.
            Window.LocalStorage.SetItem("MinionPage.Page", "\"<p class='Minion'>Kept</p>\"");
            Open("<html><body><div id='frame'></div></body></html>", "http://127.0.0.1/");
            new LocalManager(jQuery.Select("#frame"));
            // Loading adds a numbered Mi-…-iM class and a relative position.
            Assert.Matches("<p class=\"Minion Mi-\\d+-iM\" style=\"position: relative;\">Kept</p>", jQuery.Select("#frame").GetHtml());
            jQuery.Select("#frame p").CSS("color", "red");
            MiManager.Save(jQuery.Select("#frame p"));
            // The saved markup drops the numbered class but keeps the inline style, including the
            // new color.
            Assert.Equal("<p class=\"Minion\" style=\"position: relative; color: red;\">Kept</p>", Support.Classes.Storage.GetLocal("MinionPage.Page"));
        }

        [Fact]
        public void NoSaveWarnsInsteadOfSaving() {
            var saves = new StringWriter();
            using var site = new WordPress.Site(Path.Combine(AppContext.BaseDirectory, "posts"), 0, saves);
            var url = site.Url + "/?page_id=2";
            var console = Open(new HttpClient().GetStringAsync(url).Result, url);
            new UnsavedManager(jQuery.Select("#content div.entry"));
            // Lets timer-driven work run before the console is checked.
            Window.RunTimers(100);
            Assert.Contains("warn: Not saving due to NoSave", console.ToString());
            // The site's writer receives nothing, so no save reached it.
            Assert.Equal("", saves.ToString());
        }
    }
}
