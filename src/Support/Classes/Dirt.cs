/*
 * Shared pieces of the plug-in: static settings with its URL paths and back-office flags, console
 * logging by level, JSON values in localStorage, page-unique ids, a word filter, the form data the
 * PHP side reads, and the shape of its reply.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Html;
using System.Serialization;

namespace Support.Classes {
    /// <summary>Settings and state of the plug-in.</summary>
    public static class Dirt {
        public static bool BackOffice;
        public static bool BackOfficeReady;
        public static string FrontUrl = "/";
        public static string PluginUrl = "/wp-content/plugins/weltetix/";
        public static string NsbPluginUrl = "/wp-content/plugins/weltetix/";
        public static string AppUrl = "/wp-content/plugins/weltetix/";

        static Dirt() {
            // BackOfficeReady turns true on the first BackOfficeDoneEv triggered on the document
            // after this static constructor runs, and nothing here resets it.
            DomElement.Bind("BackOfficeDoneEv", e => BackOfficeReady = true);
        }
    }

    public static class Inform {
        public static void Debug(string format, params object[] args) {
            Log("debug", format, args);
        }

        public static void Warn(string format, params object[] args) {
            Log("warn", format, args);
        }

        public static void Error(string format, params object[] args) {
            Log("error", format, args);
        }

        static void Log(string level, string format, object[] args) {
            // Each message is prefixed with its level, e.g. Error("{0} failed", "Save") logs
            // "error: Save failed".
            Script.Literal("console.log({0})", level + ": " + format.Fmt(args));
        }
    }

    public static class Storage {
        public static object GetLocal(string key) {
            var json = Window.LocalStorage.GetItem(key);
            // A missing key gives null without parsing. Any other value is parsed back from the
            // JSON text that SetLocal wrote.
            return json == null ? null : Script.Literal("JSON.parse({0})", json);
        }

        public static void SetLocal(string key, object value) {
            Window.LocalStorage.SetItem(key, Json.Stringify(value));
        }
    }

    public static class Formulas {
        static int _lastId;

        /// <summary>
        /// Each read increments the counter, so successive reads give Nid1, Nid2 and so on, unique
        /// only while the static counter lives.
        /// </summary>
        public static string NewId { get { return "Nid" + (++_lastId); } }
    }

    public static class Strings {
        /// <summary>The words of txt that rx does not match.</summary>
        public static string FilterWordsRx(string txt, RegularExpression rx) {
            var kept = new List<string>();
            // Runs of spaces are dropped, so the result has single spaces: "a  b c" with rx
            // matching b gives "a c".
            foreach (var word in txt.Split(' ', StringSplitOptions.RemoveEmptyEntries)) {
                // A global or sticky regular expression keeps LastIndex between Test calls, so it
                // is reset to test each word from its start.
                rx.LastIndex = 0;
                if (!rx.Test(word)) kept.Add(word);
            }
            return string.Join(" ", kept);
        }
    }

    public static class FileBlobBase {
        /// <summary>Post data as the PHP side reads it: the values as JSON in the field Data.</summary>
        public static Dictionary PhpData(Dictionary data) {
            // The whole dictionary becomes one JSON string, e.g. a getPage of 2 is posted as
            // Data={"getPage":"2"}.
            return new Dictionary("Data", Json.Stringify(data));
        }
    }

    public class WpPostResult {
        /// <summary>
        /// These lower-case fields are filled from the reply's JSON by name, so they must match its
        /// keys.
        /// </summary>
        public bool result;
        public string content;
    }
}
