/*
 * The SDK's own embedded resources: small PNG icons for the ad controls and the GDPR view, as
 * base64 text that MiscUtils.LoadImageFromBase64 decodes, and the MRAID script that
 * MraidWebViewBridge injects into ad pages. The script defines window.mraid for the ad and
 * window.zenteza.mraidBridge for the SDK; each page call becomes a "mraid://command?key=value"
 * message, sent through notifyContainer once the ready event has arrived.
 */
using System;
using System.Text;

namespace DraleRel
{
    /// <summary>
    /// Holds only constants and one computed property, with no state. vg_mraid_min_js is
    /// expression-bodied, so every read encodes MraidScript again into a new string. The script is
    /// kept as plain text, and an edit to it shows up in the next read. Because the script sits in
    /// a verbatim string, each double quote in the JavaScript is written twice; a single quote mark
    /// would end the literal.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The icon constants are base64 text compiled into the assembly as they stand. Nothing
        /// here checks them, so a replacement must stay one unbroken base64 string of a whole image
        /// file.
        /// </summary>
        internal const string vg_close = "iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAYAAAAf8/9hAAAAQklEQVR42mOwsbE5QQlmGFwG/AcCQhrQ1TAQUkBIjoFYhbgMZiDGNnyuYiDkX0LhQjsDKPICRYFIUTRSJSENvcwEAOWQrhCAWVAuAAAAAElFTkSuQmCC";
        internal const string vg_cta = "iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAYAAAAf8/9hAAAAL0lEQVR42mOwsbE5QQlmGIYG/AcCig0gxRCcBhBrCF4DiDGEtgYMXCCO9KRMKgYA2a6uECxgHBwAAAAASUVORK5CYII=";
        internal const string vg_mute_off = "iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAYAAAAf8/9hAAAAL0lEQVR42mOwsbE5QQlmGAEG/AcCsg34DwXIBqEbyICuGBsYKQZQHIg0icYRkhcAGL7vECdjgCoAAAAASUVORK5CYII=";
        internal const string vg_mute_on = "iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAYAAAAf8/9hAAAAOUlEQVR42mOwsbE5QQlmGAEG/AcCsg34DwX4DGJAV4wNYHMNjE2SAeiuor8BeL1AcSDSJBpHSF4AANB16hBocSRFAAAAAElFTkSuQmCC";
        internal const string vg_privacy = "iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAYAAAAf8/9hAAAAIElEQVR42mNgGJ7gPw5AkgHEiA1SA/4TAKMG0MOAoQcAFKnvEVfvCYsAAAAASUVORK5CYII=";
        internal const string vg_gdprlogo = "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAAATklEQVR42mNgGBQgasF/rJhmBlNsEbEGk2URuYYTZQmlhhO0hKYWUMtwnJbQ1AJqG45hyagFI8CCoZ8PhkdZRJfimi4VDl2qTLpV+lQAAOn65dfzSc/fAAAAAElFTkSuQmCC";

        /// <summary>
        /// The MRAID script as base64 of its UTF-8 text, the form MraidWebViewBridge decodes.
        /// </summary>
        internal static string vg_mraid_min_js => Convert.ToBase64String(Encoding.UTF8.GetBytes(MraidScript));

        private const string MraidScript = @"(function () {
    if (window.zenteza && window.zenteza.mraidBridge) return;
    var props = { state: ""loading"" }, listeners = {}, queue = [], ready = false;
    function fire(name, args) {
        (listeners[name] || []).slice().forEach(function (f) { try { f.apply(null, args); } catch (e) { } });
    }
    function send(command, params) {
        var query = [];
        for (var k in params || {}) query.push(k + ""="" + encodeURIComponent(params[k]));
        var message = ""mraid://"" + command + (query.length ? ""?"" + query.join(""&"") : """");
        if (ready) bridge.notifyContainer(message); else queue.push(message);
    }
    var bridge = {
        notifyContainer: function (message) { },
        notifyPropertiesChange: function (changed) {
            for (var k in changed) props[k] = changed[k];
            if (""isViewable"" in changed) fire(""viewableChange"", [mraid.isViewable()]);
            if (""state"" in changed) fire(""stateChange"", [props.state]);
        },
        notifyReadyEvent: function (settings) {
            props.templateSettings = settings || {};
            props.state = ""default"";
            ready = true;
            while (queue.length) bridge.notifyContainer(queue.shift());
            fire(""ready"", []);
        },
        notifyCommandComplete: function () { },
        notifyErrorEvent: function (message, action) { fire(""error"", [message, action]); }
    };
    var mraid = {
        getVersion: function () { return ""2.0""; },
        getState: function () { return props.state; },
        getPlacementType: function () { return props.placementType; },
        isViewable: function () { return String(props.isViewable).toLowerCase() === ""true""; },
        getMaxSize: function () { return props.maxSize; },
        getScreenSize: function () { return props.screenSize; },
        getCurrentPosition: function () { return props.currentPosition; },
        supports: function (feature) { return !!(props.supports && String(props.supports[feature]) === ""true""); },
        addEventListener: function (name, f) { (listeners[name] = listeners[name] || []).push(f); },
        removeEventListener: function (name, f) {
            listeners[name] = (listeners[name] || []).filter(function (g) { return f && g !== f; });
        },
        close: function () { send(""close""); },
        open: function (url) { send(""open"", { url: url }); },
        useCustomClose: function (hide) { send(""useCustomClose"", { sdkCloseButtonState: hide ? ""gone"" : ""visible"" }); },
        useCustomPrivacy: function (hide) { send(""useCustomPrivacy"", { useCustomPrivacy: !!hide }); },
        setOrientationProperties: function (p) { send(""setOrientationProperties"", { forceOrientation: (p && p.forceOrientation) || ""none"" }); },
        openPrivacy: function (url) { send(""openPrivacy"", { url: url }); },
        tpat: function (event) { send(""tpat"", { event: event }); },
        action: function (event) { send(""action"", { event: event }); },
        actionWithValue: function (event, value) { send(""actionWithValue"", { event: event, value: value }); },
        consentAction: function (event) { send(""consentAction"", { event: event }); },
        successfulView: function () { send(""successfulView""); },
        download: function () { send(""download""); }
    };
    window.mraid = mraid;
    window.zenteza = window.zenteza || {};
    window.zenteza.mraidBridge = bridge;
    window.zenteza.mraidBridgeExt = {
        fireVideoCompleteEvent: function () { fire(""videoComplete"", []); },
        requestMRAIDClose: function () { mraid.close(); }
    };
})();";
    }
}
