/*
 * Tests the SearchableMultiDropdown component under bUnit against fake data consumers over 1000
 * in-memory items. Search and LoadSelected log every call into lists that the tests assert on, and
 * flags or TaskCompletionSource gates make them fail or hold their reply so loading states and
 * out-of-order replies can be observed. RenderDropdown wires those fakes, the text and output
 * selectors, a change log and a cascaded message sink into each render. ScrollTo drives Virtualize
 * through its recorded interop reference, and Rows, Box, Label and Chips read the rendered markup
 * back. xUnit creates a new instance per test, so every log and flag starts empty.
 */
using Bunit;
using LorreRio.MultiSelectComponent.Dtos;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Newtonsoft.Json;
using Xunit;

namespace LorreRio.MultiSelectComponent.Tests;

/// <summary>
/// Id is what the dropdown outputs and Name its display text; Search sends each item as JSON text.
/// </summary>
public record Item(int Id, string Name);

public class SearchableMultiDropdownTests : BunitContext
{
    /// <summary>
    /// Setting up this module in loose mode records the component's calls into it, such as
    /// buttonClickEvent and clickOutsideHandler, without any of them having to be planned.
    /// </summary>
    private const string ModulePath = "./_content/LorreRio.MultiSelectComponent/StingraySearchableDropdown.js";
    /// <summary>
    /// Names run "Name 1" to "Name 1000", so Contains searches have counts that can be worked out
    /// by hand.
    /// </summary>
    private readonly List<Item> records = Enumerable.Range(1, 1000).Select(i => new Item(i, "Name " + i)).ToList();
    private readonly List<(string Search, int Size, int Offset)> searches = new();
    private readonly List<List<int>> loads = new();
    private readonly List<List<int>> changes = new();
    private readonly List<(UiMessageLevelEnumDto Level, string Message, string Detail)> messages = new();
    private readonly BunitJSModuleInterop module;
    /// <summary>
    /// When set, the matching fake returns Success false with an error message and no Data.
    /// </summary>
    private bool failSearch, failLoad;
    /// <summary>
    /// pendingPastRow400 holds back every page at offset 400 or more; pendingSearch holds back
    /// every non-empty search until the test completes it.
    /// </summary>
    private TaskCompletionSource pendingPastRow400, pendingSearch;

    public SearchableMultiDropdownTests()
    {
        // Loose mode returns default values for unplanned JS calls, so the component's
        // setDotNetHelper and Virtualize init calls are only recorded.
        JSInterop.Mode = JSRuntimeMode.Loose;
        module = JSInterop.SetupModule(ModulePath);
        module.Mode = JSRuntimeMode.Loose;
    }

    private async Task<CommonApiResponse<SearchableDropDownDto>> Search(string search, int size, int offset)
    {
        searches.Add((search, size, offset));
        // The gates are awaited before the failure check, so a held call stays held even when it
        // is set to fail.
        if (offset >= 400 && pendingPastRow400 != null) await pendingPastRow400.Task;
        if (search != "" && pendingSearch != null) await pendingSearch.Task;
        if (failSearch) return new CommonApiResponse<SearchableDropDownDto> { ErrorMessage = "Search failed" };
        // "e 10" matches Name 10, Name 100 to 109 and Name 1000, which is 12 rows, while "e 11"
        // matches Name 11 and 110 to 119, which is 11.
        var found = records.Where(x => x.Name.Contains(search)).ToList();
        // Offset 520 with size 20 yields Name 521 to Name 540, each serialized to a JSON string.
        var items = found.Skip(offset).Take(size).Select(x => (object)JsonConvert.SerializeObject(x)).ToList();
        return new CommonApiResponse<SearchableDropDownDto> { Success = true, Data = new SearchableDropDownDto { TotalCount = found.Count, Items = items } };
    }

    private Task<CommonApiResponse<List<Item>>> LoadSelected(List<int> ids)
    {
        // ToList keeps a copy, so later changes to the caller's list cannot rewrite the log.
        loads.Add(ids.ToList());
        // Items come back in record order and ids with no record are dropped, so 2000 loads
        // nothing.
        return Task.FromResult(failLoad
            ? new CommonApiResponse<List<Item>> { ErrorMessage = "Load failed" }
            : new CommonApiResponse<List<Item>> { Success = true, Data = records.Where(x => ids.Contains(x.Id)).ToList() });
    }

    private IRenderedComponent<SearchableMultiDropdown<Item, int>> RenderDropdown(Action<ComponentParameterCollectionBuilder<SearchableMultiDropdown<Item, int>>> more = null) =>
        Render<SearchableMultiDropdown<Item, int>>(p =>
        {
            p.Add(x => x.SearchDataConsumer, Search)
                .Add(x => x.LoadSelectedDataConsumer, LoadSelected)
                .Add(x => x.TextSelector, x => x.Name)
                .Add(x => x.OutputSelector, x => x.Id)
                .Add(x => x.SelectedOptionsChanged, (List<int> selected) => changes.Add(selected.ToList()))
                .AddCascadingValue<Func<UiMessageLevelEnumDto, string, string, Task>>((level, message, detail) =>
                {
                    // The detail argument is checked as "" in the failure test.
                    messages.Add((level, message, detail));
                    return Task.CompletedTask;
                });
            // Runs after the defaults, so a test can add or override parameters and cascades.
            more?.Invoke(p);
        });

    // Tells the server list's Virtualize that its top spacer, row * 30 px high, is in view, as a scroll does.
    private void ScrollTo(IRenderedComponent<SearchableMultiDropdown<Item, int>> cut, int row)
    {
        // The last init call belongs to the most recent Virtualize; its first argument wraps the
        // interop object that reflection reaches through Value.
        var reference = JSInterop.Invocations["Blazor._internal.Virtualize.init"].Last().Arguments[0];
        var interop = reference.GetType().GetProperty("Value").GetValue(reference);
        // For row 500 the spacer is 15000 px, with 3000 px as the second value and 300 px as the
        // third.
        cut.InvokeAsync(() => interop.GetType().GetMethod("OnSpacerBeforeVisible").Invoke(interop, [30f * row, 30f * 100, 300f]));
    }

    private static List<string> Rows(IRenderedComponent<SearchableMultiDropdown<Item, int>> cut) =>
        cut.FindAll("li.custom-select-item label").Select(x => x.TextContent).ToList();

    // The server list comes after the selected block, so its box is the last one for that text.
    private static AngleSharp.Dom.IElement Box(IRenderedComponent<SearchableMultiDropdown<Item, int>> cut, string text) =>
        cut.FindAll("li.custom-select-item").Last(x => x.TextContent == text).QuerySelector("input[type=checkbox]");

    /// <summary>
    /// Joins the range labels, for example "Showing 1 To 106 | From 1000" when no localizer is
    /// cascaded.
    /// </summary>
    private static string Label(IRenderedComponent<SearchableMultiDropdown<Item, int>> cut) =>
        string.Join(" | ", cut.FindAll(".search-container label").Select(x => x.TextContent));

    private static List<string> Chips(IRenderedComponent<SearchableMultiDropdown<Item, int>> cut) =>
        cut.FindAll("button.selected-item label").Select(x => x.TextContent).ToList();

    [Fact]
    public void Browsing_lists_pages_from_the_data_source_with_their_range()
    {
        var cut = RenderDropdown();

        // The first request is a 20-item page at offset 0 with empty text.
        Assert.Equal(("", 20, 0), searches[0]);
        Assert.Equal(["Name 1", "Name 2"], Rows(cut).Take(2));
        Assert.Equal(Rows(cut).Count, cut.FindAll("li.custom-select-item input[type=checkbox]").Count);
        // Without a localizer the keys themselves appear as the label text.
        Assert.Equal("Showing 1 To 106 | From 1000", Label(cut));

        records.Clear();
        var empty = RenderDropdown();
        // Clearing the records before rendering makes the first search return zero items.
        Assert.Contains("NoRecordsMatchSearch", empty.Find(".options-container").TextContent);
    }

    [Fact]
    public void Scrolling_fetches_only_the_pages_it_covers_and_reuses_cached_ones()
    {
        var cut = RenderDropdown();
        searches.Clear();
        pendingPastRow400 = new TaskCompletionSource();

        // Row 500 lies past offset 400, so its pages stay held and the list must show its loading
        // text.
        ScrollTo(cut, 500);
        cut.WaitForAssertion(() => Assert.Contains("Loading…", cut.Find(".options-container").TextContent));
        cut.InvokeAsync(pendingPastRow400.SetResult);

        cut.WaitForAssertion(() => Assert.StartsWith("Showing 528 To 544 ", Label(cut)));
        // Only the two pages covering rows 528 to 544 are fetched, with none for the rows skipped
        // over.
        Assert.Equal([520, 540], searches.Select(x => x.Offset));
        Assert.Contains("Name 530", Rows(cut));

        ScrollTo(cut, 0);
        cut.WaitForAssertion(() => Assert.StartsWith("Showing 1 To ", Label(cut)));
        // Scrolling back fetches nothing new, because the first pages are already cached.
        Assert.Equal(2, searches.Count);
    }

    [Fact]
    public void Search_sends_text_after_a_quiet_spell_and_short_text_reloads_the_full_list_once()
    {
        var cut = RenderDropdown();
        var box = cut.Find("input[type=search]");
        searches.Clear();

        box.Input("Na");
        box.Input("e 1");
        box.Input("e 10");
        // No request is sent straight after typing.
        Assert.Empty(searches);
        // The 3 s timeout outlasts the quiet spell, after which only the final text "e 10" is
        // sent.
        cut.WaitForAssertion(() => Assert.Equal(12, Rows(cut).Count), TimeSpan.FromSeconds(3));
        Assert.Equal(("e 10", 20, 0), searches[0]);
        Assert.All(searches, x => Assert.Equal("e 10", x.Search));
        var searched = searches.Count;
        Assert.Equal("Showing 1 To 12 | From 12", Label(cut));

        cut.Find("input[type=search]").Input("e");
        cut.Find("input[type=search]").Input("");
        // Emptying the box sends the empty search at once, with no wait.
        Assert.Equal(("", 20, 0), searches[searched]);
        // One reload of the first 106 rows is six pages.
        Assert.Equal(6, searches.Skip(searched).Count(x => x.Search == ""));
        Assert.Equal("Showing 1 To 106 | From 1000", Label(cut));

        // Text typed while the previous search is still loading is searched too.
        pendingSearch = new TaskCompletionSource();
        searched = searches.Count;
        cut.Find("input[type=search]").Input("e 10");
        // SpinUntil waits on the test thread, because the search is held on pendingSearch.
        Assert.True(SpinWait.SpinUntil(() => searches.Count > searched, 3000));
        Assert.Equal("e 10", searches.Last().Search);
        cut.Find("input[type=search]").Input("e 11");
        cut.InvokeAsync(pendingSearch.SetResult);
        // "e 11", typed while "e 10" was held, still gets searched, giving 11 rows.
        cut.WaitForAssertion(() => Assert.Equal("Showing 1 To 11 | From 11", Label(cut)), TimeSpan.FromSeconds(3));

        // A page that arrives for the old text after the new search began is not kept for the new one.
        pendingSearch = new TaskCompletionSource();
        searched = searches.Count;
        cut.Find("input[type=search]").Input("e 10");
        Assert.True(SpinWait.SpinUntil(() => searches.Count > searched, 3000));
        cut.Find("input[type=search]").Input("e 11");
        // The sleep lets the quiet spell for "e 11" pass before the old "e 10" page is released.
        Thread.Sleep(700);
        cut.InvokeAsync(pendingSearch.SetResult);
        cut.WaitForAssertion(() => Assert.Equal("Showing 1 To 11 | From 11", Label(cut)), TimeSpan.FromSeconds(3));
    }

    [Fact]
    public void Picking_and_unpicking_update_the_bound_list_up_to_the_cap()
    {
        var cut = RenderDropdown(p => p.Add(x => x.MaxSelectionCount, 2));

        Box(cut, "Name 1").Click();
        Box(cut, "Name 2").Click();
        // Each change reports the whole selection, not only the picked item.
        Assert.Equal([[1], [1, 2]], changes);
        Assert.True(Box(cut, "Name 3").HasAttribute("disabled"));
        Assert.False(Box(cut, "Name 1").HasAttribute("disabled"));
        Assert.True(Box(cut, "Name 1").HasAttribute("checked"));

        Box(cut, "Name 3").Click();
        // Clicking a disabled box at the cap reports no change and leaves SelectedOptions at two
        // items.
        Assert.Equal(2, changes.Count);
        Assert.Equal([1, 2], cut.Instance.SelectedOptions);

        Box(cut, "Name 1").Click();
        Assert.Equal([2], changes.Last());
        // Unpicking below the cap enables the other boxes again.
        Assert.False(Box(cut, "Name 3").HasAttribute("disabled"));
        Assert.False(Box(cut, "Name 1").HasAttribute("checked"));
    }

    [Fact]
    public void The_button_shows_the_placeholder_or_chips_that_unpick_one_or_all()
    {
        var disabled = RenderDropdown(p => p.Add(x => x.IsDisabled, true));
        Assert.True(disabled.Find("button").HasAttribute("disabled"));
        Assert.Equal("Select", disabled.Find("button").TextContent);

        var cut = RenderDropdown(p => p.Add(x => x.SelectedOptions, [1, 2, 3]));
        Assert.False(cut.Find("button").HasAttribute("disabled"));
        Assert.Equal(["Name 1", "Name 2", "Name 3"], Chips(cut));
        Assert.Equal("3", cut.Find(".selected-total-count").TextContent);

        // The second chip's badge is Name 2, so removing it leaves [1, 3].
        cut.FindAll("button.selected-item .badge")[1].Click();
        Assert.Equal([1, 3], changes.Last());
        Assert.Equal(["Name 1", "Name 3"], Chips(cut));
        Assert.Equal("2", cut.Find(".selected-total-count").TextContent);

        cut.Find("button.clear-all-selection").Click();
        Assert.Empty(changes.Last());
        Assert.Equal("Select", cut.Find("button").TextContent);
    }

    [Fact]
    public void Preselected_values_load_their_items_and_a_parent_can_replace_or_clear_them()
    {
        var cut = RenderDropdown(p => p.Add(x => x.SelectedOptions, [3, 5]));
        // The preselected outputs are loaded in one call so that their chips can show names.
        Assert.Equal([[3, 5]], loads);
        Assert.Equal(["Name 3", "Name 5"], Chips(cut));

        cut.Render(p => p.Add(x => x.SelectedOptions, [3, 5, 7]));
        Assert.Equal([3, 5, 7], loads.Last());
        Assert.Equal(["Name 3", "Name 5", "Name 7"], Chips(cut));

        // An output that the data source has no item for gets no chip.
        cut.Render(p => p.Add(x => x.SelectedOptions, [3, 5, 7, 2000]));
        Assert.Equal(["Name 3", "Name 5", "Name 7"], Chips(cut));

        cut.Find("input[type=search]").Input("e 10");
        cut.WaitForAssertion(() => Assert.Contains(searches, x => x.Search == "e 10"), TimeSpan.FromSeconds(3));
        searches.Clear();
        // An empty list from the parent clears the chips and the search text and reloads the full
        // list from offset 0.
        cut.Render(p => p.Add(x => x.SelectedOptions, new List<int>()));
        Assert.Empty(Chips(cut));
        Assert.Equal("", cut.Find("input[type=search]").GetAttribute("value"));
        Assert.Equal(("", 20, 0), searches[0]);
    }

    [Fact]
    public void Failed_responses_are_shown_and_failed_pages_are_fetched_again()
    {
        failSearch = true;
        var cut = RenderDropdown();
        Assert.Equal(("Search failed", ""), (messages.Single().Message, messages.Single().Detail));
        Assert.Equal(UiMessageLevelEnumDto.Error, messages.Single().Level);
        Assert.Empty(Rows(cut));

        failSearch = false;
        ScrollTo(cut, 0);
        cut.WaitForAssertion(() => Assert.Contains("Name 1", Rows(cut)));
        // The failed page was not cached, so scrolling requests offset 0 a second time.
        Assert.Equal(2, searches.Count(x => x.Offset == 0));

        failLoad = true;
        messages.Clear();
        var preselected = RenderDropdown(p => p.Add(x => x.SelectedOptions, [1]));
        Assert.Contains((UiMessageLevelEnumDto.Error, "Load failed", ""), messages);
        // A failed load leaves no chips, so the button falls back to its placeholder.
        Assert.Equal("Select", preselected.Find("button").TextContent);
    }

    [Fact]
    public void Labels_are_read_through_the_cascaded_localizer_by_key()
    {
        var cut = RenderDropdown(p => p.AddCascadingValue<IStringLocalizer>(new BracketLocalizer()));

        Assert.Equal("[Select]", cut.Find("button").TextContent);
        Assert.Equal("[Search...]", cut.Find("input[type=search]").GetAttribute("placeholder"));
        // Only the keys go through the localizer; the numbers are printed as they are.
        Assert.Equal("[Showing] 1 [To] 106 | [From] 1000", Label(cut));
    }

    [Fact]
    public async Task The_script_toggles_the_menu_and_disposal_detaches_its_handlers()
    {
        var cut = RenderDropdown();
        // The dropdown's element id is the identifier followed by "-dropdown".
        var identifier = cut.Find("div.dropdown").Id.Replace("-dropdown", "");
        Assert.Equal(identifier, JSInterop.Invocations["DotNetHelper.setDotNetHelper"].Single().Arguments[1]);
        Assert.Equal([false], module.Invocations["buttonClickEvent"].Select(x => x.Arguments[2]));

        await cut.InvokeAsync(cut.Instance.ToggleMenu);
        Assert.Contains("show", cut.Find("ul.dropdown-menu").ClassList);
        // Opening the menu passes the identifier and false to clickOutsideHandler; closing passes
        // true.
        Assert.Equal([identifier, false], module.Invocations["clickOutsideHandler"].Single().Arguments.Skip(1));

        await cut.InvokeAsync(cut.Instance.ToggleMenu);
        Assert.DoesNotContain("show", cut.Find("ul.dropdown-menu").ClassList);
        Assert.Equal(true, module.Invocations["clickOutsideHandler"].Last().Arguments[2]);

        cut.Find("input[type=search]").Input("e 10");
        await DisposeComponentsAsync();
        // Disposal calls buttonClickEvent again with true and clickOutsideHandler a third time.
        Assert.Equal([false, true], module.Invocations["buttonClickEvent"].Select(x => x.Arguments[2]));
        Assert.Equal(3, module.Invocations["clickOutsideHandler"].Count);
        var helper = (DotNetObjectReference<SearchableMultiDropdown<Item, int>>)JSInterop.Invocations["DotNetHelper.setDotNetHelper"].Single().Arguments[0];
        // The .NET reference handed to the script is disposed along with the component.
        Assert.Throws<ObjectDisposedException>(() => helper.Value);
        await Task.Delay(700);
        // The search typed just before disposal is never sent, even after the quiet spell.
        Assert.DoesNotContain(searches, x => x.Search == "e 10");
    }

    private class BracketLocalizer : IStringLocalizer
    {
        /// <summary>
        /// Wraps each key in brackets and ignores arguments, so the localized labels can be told
        /// apart from the raw keys.
        /// </summary>
        public LocalizedString this[string name] => new(name, $"[{name}]");
        public LocalizedString this[string name, params object[] arguments] => this[name];
        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) => [];
    }
}
