// Stand-in for jQuery.ajax: a real HTTP request (HttpClient) whose Success or Error runs from the timer queue.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Html;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace jQueryApi {
    public delegate void AjaxRequestCallback(dynamic data, string textStatus, jQueryXmlHttpRequest request);

    public delegate void AjaxErrorCallback(jQueryXmlHttpRequest request, string textStatus, Exception error);

    public sealed class jQueryXmlHttpRequest {
        public int Status;
        public string ResponseText;
    }

    public sealed class jQueryAjaxOptions {
        public string Url;
        public string DataType;
        public string Type;
        public object Data;
        public AjaxRequestCallback Success;
        public AjaxErrorCallback Error;
    }

    /// <summary>JSON handed to Success: a cast turns it into the type the caller names.</summary>
    sealed class JsonData : DynamicObject {
        readonly string _json;

        public JsonData(string json) { _json = json; }

        public override bool TryConvert(ConvertBinder binder, out object result) {
            result = JsonSerializer.Deserialize(_json, binder.Type, new JsonSerializerOptions { IncludeFields = true });
            return true;
        }
    }

    public static partial class jQuery {
        static readonly HttpClient Client = new HttpClient();

        public static void Ajax(jQueryAjaxOptions options) {
            var url = new Uri(new Uri(Window.Location.Href), options.Url);
            var form = new FormUrlEncodedContent(Dictionary.From(options.Data)
                .Select(p => new KeyValuePair<string, string>(p.Key, Convert.ToString(p.Value))));
            var xhr = new jQueryXmlHttpRequest();
            Exception error = null;
            try {
                // Unlike jQuery.ajax, the request blocks here until the reply arrives; only the
                // callback waits for the timer queue.
                var response = options.Type == "POST"
                    ? Client.PostAsync(url, form).Result
                    : Client.GetAsync(new UriBuilder(url) { Query = form.ReadAsStringAsync().Result }.Uri).Result;
                xhr.Status = (int)response.StatusCode;
                xhr.ResponseText = response.Content.ReadAsStringAsync().Result;
                response.EnsureSuccessStatusCode();
                if (options.DataType == "json") JsonDocument.Parse(xhr.ResponseText).Dispose();
            } catch (Exception ex) {
                error = ex;
            }
            Window.SetTimeout(() => {
                // textStatus is always "error", where jQuery reports "parsererror" for a reply
                // that is not valid JSON.
                if (error != null) options.Error?.Invoke(xhr, "error", error);
                else options.Success?.Invoke(options.DataType == "json" ? new JsonData(xhr.ResponseText) : xhr.ResponseText, "success", xhr);
            }, 1);
        }
    }
}
