// Stand-ins for CKEditor, Ace and TinyMCE as page globals: each a textarea, with the calls the plug-in makes.
var CKEDITOR = {
    config: {},
    ENTER_BR: 2,
    appendTo: function (element, config, html) {
        var area = jQuery('<textarea class="cke_editor"/>').Value(html).AppendTo(jQuery(element));
        return {
            getData: function () { return area.GetValue(); },
            destroy: function (noUpdate) { area.Remove(); }
        };
    }
};

var ace = {
    edit: function (id) {
        var area = jQuery('<textarea class="ace_editor"/>').AppendTo(jQuery('#' + id));
        var session = { setMode: function (mode) { }, setUseWrapMode: function (on) { } };
        return {
            setTheme: function (theme) { },
            getSession: function () { return session; },
            setValue: function (text) { area.Value(text); },
            getValue: function () { return area.GetValue(); },
            clearSelection: function () { }
        };
    }
};

var tinyMCE = {
    settings: {},
    init: function (settings) { this.settings = settings; },
    execCommand: function (command, ui, id) {
        if (command == 'mceAddControl')
            jQuery('<table id="' + id + '_tbl" class="mceLayout"><tr><td>TinyMCE</td></tr></table>').InsertBefore(jQuery('#' + id));
    },
    get: function (id) {
        var convert = this.settings.urlconverter_callback.split('.').reduce(function (o, name) { return o[name]; }, window);
        return {
            getContent: function () {
                return jQuery('#' + id).GetValue().replace(/<(\w+)([^>]*?)\b(href|src)="([^"]*)"/g, function (all, tag, before, name, url) {
                    return '<' + tag + before + name + '="' + convert(url, tag, true) + '"';
                });
            },
            remove: function () { jQuery('#' + id + '_tbl').Remove(); }
        };
    }
};
