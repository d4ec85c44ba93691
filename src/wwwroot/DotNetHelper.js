// Global script that the host page loads: keeps each dropdown's .NET reference under its
// identifier, so that StingraySearchableDropdown.js can call ToggleMenuBlazor on the right one.
window.DotNetHelper = {
    helpers: {},
    setDotNetHelper: function (dotNetHelper, identifier) {
        window.DotNetHelper.helpers[identifier] = dotNetHelper;
    }
};
