import { test } from "node:test";
import assert from "node:assert/strict";
import { readFileSync } from "node:fs";
import { JSDOM } from "jsdom";

const dom = new JSDOM(`
    <div id="a-dropdown">
        <button id="button"><span id="chip">Name 1</span><span id="clear" class="a-clear-selection-btn">x</span></button>
        <ul id="menu"><li id="row"></li></ul>
    </div>
    <p id="outside"></p>`, { runScripts: "outside-only" });
globalThis.window = dom.window;
globalThis.document = dom.window.document;
dom.window.eval(readFileSync(new URL("../src/wwwroot/DotNetHelper.js", import.meta.url), "utf8"));
const { buttonClickEvent, clickOutsideHandler } = await import("../src/wwwroot/StingraySearchableDropdown.js");

const calls = [];
window.DotNetHelper.setDotNetHelper({ invokeMethodAsync: name => calls.push(name) }, "a");
const click = id => document.getElementById(id).click();

test("a click on the button toggles its dropdown, but not on a clear-selection element", () => {
    calls.length = 0;
    buttonClickEvent(document.getElementById("button"), "a", false);
    click("button");
    click("chip");
    click("clear");
    assert.deepEqual(calls, ["ToggleMenuBlazor", "ToggleMenuBlazor"]);

    buttonClickEvent(null, "a", true);
    click("button");
    assert.equal(calls.length, 2);
});

test("a click outside the dropdown toggles it, one inside does not", () => {
    calls.length = 0;
    clickOutsideHandler(document.getElementById("menu"), "a", false);
    click("row");
    click("button");
    click("outside");
    assert.deepEqual(calls, ["ToggleMenuBlazor"]);

    clickOutsideHandler(null, "a", true);
    click("outside");
    assert.equal(calls.length, 1);
});
