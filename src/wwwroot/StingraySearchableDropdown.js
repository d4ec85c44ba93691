// Opens and closes a SearchableMultiDropdown's menu. Listeners are kept per identifier, with the
// element they are attached to, so several dropdowns on one page do not disturb each other.
const buttonListeners = {};
const outsideListeners = {};

function toggleMenu(identifier) {
    return window.DotNetHelper.helpers[identifier].invokeMethodAsync("ToggleMenuBlazor");
}

function detach(listeners, identifier) {
    const entry = listeners[identifier];
    if (entry) entry.element.removeEventListener("click", entry.listener);
    delete listeners[identifier];
}

function attach(listeners, identifier, element, listener) {
    detach(listeners, identifier);
    element.addEventListener("click", listener);
    listeners[identifier] = { element, listener };
}

// The chip and clear-all buttons carry the class "<identifier>-clear-selection-btn"; the
// component handles their clicks itself, so they do not toggle the menu.
export function buttonClickEvent(button, identifier, remove) {
    if (remove) return detach(buttonListeners, identifier);
    attach(buttonListeners, identifier, button, event => {
        if (!event.target.classList.contains(identifier + "-clear-selection-btn")) toggleMenu(identifier);
    });
}

// A click outside the element "<identifier>-dropdown", which holds the button and the menu,
// closes the menu; a click on the button is the button's own toggle.
export function clickOutsideHandler(menu, identifier, remove) {
    if (remove) return detach(outsideListeners, identifier);
    attach(outsideListeners, identifier, document, event => {
        if (!document.getElementById(identifier + "-dropdown").contains(event.target)) toggleMenu(identifier);
    });
}
