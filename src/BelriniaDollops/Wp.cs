/*
 * Loads or saves one page's content by POSTing a getPage or putPage request to WpPost.php under
 * the plug-in's URL, with the values as JSON in the field Data. The reply is cast to WpPostResult
 * and stored in the Await's Result before Done resumes the chain. A failed request calls Throw
 * with the exception's message or, when there is none, jQuery's status text.
 */
using System.Collections;
using jQueryApi;
using Awaiter;
using Support.Classes;
using Uri = Support.Uri;

namespace BelriniaDollops {
    /// <summary>A page's content from and to WordPress, through WpPost.php.</summary>
    public static class Wp {
        public static void GetPageAw(Await aw, string pageKey) {
            PostAw(aw, new Dictionary("getPage", pageKey));
        }

        public static void PutPageAw(Await aw, string pageKey, string html) {
            PostAw(aw, new Dictionary("putPage", pageKey, "content", html));
        }

        static void PostAw(Await aw, Dictionary data) {
            jQuery.Ajax(new jQueryAjaxOptions {
                Url = Uri.Join(Dirt.AppUrl, "WpPost.php"),
                DataType = "json",
                Type = "POST",
                Data = FileBlobBase.PhpData(data),
                Success = (result, textStatus, request) => {
                    aw.Result = (WpPostResult)result;
                    aw.Done();
                },
                Error = (request, textStatus, ex) => aw.Throw(ex == null ? textStatus : ex.Message)
            });
        }
    }
}
