/*
 * Holds plugin-wide static settings for the Actor-derived classes. The static constructor reads a
 * stored flag and fixes the plugin URL, which it shares with Dirt. ClosedSign covers the page with
 * a maintenance notice unless a local-storage override is set.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Html;
using Support.Classes;
using jQueryApi;
using Support;

namespace WelteTix
{
    public class Grass : Actor
    {
        /// <summary>Url to the plugin, i.e. this folder (with a leading slash).</summary>
        public static string WelteTixUrl;
        static bool _isTest;

        /// <summary>New Stuff.</summary>
        public static bool NewStuff;


        static Grass()
        {
            // With the "is true" pattern, any stored value other than boolean true, including a
            // missing key, leaves NewStuff false.
            NewStuff = Storage.GetLocal("NewStuff") is true;
            WelteTixUrl = "/wp-content/plugins/weltetix/";
            Dirt.PluginUrl = WelteTixUrl;
        }

        public static bool SiteClosed;
        public static void ClosedSign()
        {
            // When "NotClosed" is stored as true, the notice is skipped and SiteClosed stays
            // unchanged.
            if (Storage.GetLocal("NotClosed") is true)
                return;

            SiteClosed = true;
            jQueryObject sign = jQuery.FromHtml("<div style='position:absolute;color:yellow;text-align:center;font-size:24pt;z-index:99999'/>").Html("Closed for maintenance,<br>try again soon.");
            Cluster.Hider(true, .9);
            sign.AppendTo(Document.Body).FadeIn()
                .Plugin<Jewl>().Position(new Dictionary("my", "center", "at", "center", "of", Window.Self, "offset", "0 -200"));

        }
    }
}
