/*
 * Renders a dropdown for picking several items, with a search box and a virtualized, paged result
 * list fetched through SearchDataConsumer. The selection is held twice: SelectedOptions holds the
 * output values shared with the parent, and LocalSelected holds the matching input items that
 * supply chip text and the checked list above the results. LoadSelectedDataConsumer rebuilds
 * LocalSelected whenever a selected output has no matching item. Typing at least MinCharacterCount
 * characters waits 500 ms, swaps in a new page cache and refreshes the list, and LoadData then
 * fetches the missing pages one load at a time under a semaphore. After the first render,
 * ToggleMenu is exposed to script as ToggleMenuBlazor and the module's handlers are registered;
 * they are removed on disposal.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using Newtonsoft.Json;
using LorreRio.MultiSelectComponent.Dtos;
using Microsoft.Extensions.Localization;

namespace LorreRio.MultiSelectComponent;

public class SearchableMultiDropdown<TInput, TOutput> : ComponentBase, IAsyncDisposable
{
    #region Properties


    #region Parameters

    /// <summary>
    /// Two-way bound list of selected output values. ValueChanged and DeselectAll change this same
    /// instance in place and then pass it back through SelectedOptionsChanged.
    /// </summary>
    [Parameter]
    public List<TOutput> SelectedOptions { get; set; }
    [Parameter]
    public EventCallback<List<TOutput>> SelectedOptionsChanged { get; set; }

    /// <summary>
    /// Called with the search text, PageSize and the zero-based row offset of the page. The text is
    /// empty while the typed value is shorter than MinCharacterCount, so the result list then shows
    /// unfiltered data.
    /// </summary>
    [Parameter]
    public Func<string, int, int, Task<CommonApiResponse<SearchableDropDownDto>>> SearchDataConsumer { get; set; }

    /// <summary>
    /// Maps the selected output values back to input items, so chips and the checked list can show
    /// text for selections made elsewhere or passed in by the parent.
    /// </summary>
    [Parameter]
    public Func<List<TOutput>, Task<CommonApiResponse<List<TInput>>>> LoadSelectedDataConsumer { get; set; }

    [Parameter]
    public Func<TInput, string> TextSelector { get; set; }

    [Parameter]
    public Func<TInput, TOutput> OutputSelector { get; set; }

    // Funcion para comparar las opciones mandadas por el usuario
    [Parameter]
    public Func<TInput, TInput, bool> InputEquality { get; set; } = (x, y) => EqualityComparer<TInput>.Default.Equals(x, y);

    // Funcion para comparar los resultados obtenidos del back
    [Parameter]
    public Func<TOutput, TOutput, bool> OutputEquality { get; set; } = (x, y) => EqualityComparer<TOutput>.Default.Equals(x, y);
    /// <summary>
    /// Zero or less means there is no limit. With 3 and three items selected, ValueChanged ignores
    /// new picks and unchecked boxes render disabled.
    /// </summary>
    [Parameter]
    public int MaxSelectionCount { get; set; }

    [Parameter]
    public string SearchValue { get; set; } = "";
    [Parameter]
    public string PlaceHolder { get; set; } = "";
    /// <summary>
    /// OnInitializedAsync raises any value of 1 or less to 2.
    /// </summary>
    [Parameter]
    public int MinCharacterCount { get; set; } = 3;
    [Parameter]
    public bool IsDisabled { get; set; } = false;
    /// <summary>
    /// OnInitializedAsync raises any value of 20 or less to 20, so pages never hold fewer than 20
    /// rows.
    /// </summary>
    [Parameter]
    public int PageSize { get; set; } = 20;

    [CascadingParameter]
    public Func<UiMessageLevelEnumDto, string, string, Task> ShowMessage { get; set; }


    [CascadingParameter]
    public IStringLocalizer Loc { get; set; }


    #endregion

    [Inject]
    private IJSRuntime _js { get; set; }


    /// <summary>
    /// Holds the TInput items for the current SelectedOptions. It is replaced wholesale by
    /// LoadSelectedData and changed in place by ValueChanged and DeselectAll.
    /// </summary>
    private List<TInput> Data { get; set; } = new List<TInput>();

    // Lista auxiliar para elementos seleccionados que no están en la lista principal
    private List<TInput> LocalSelected = new();

    // Para limpiar el cliente si uno cambia 
    private bool previousIsEmpty = true;

    //cache
    private Dictionary<int, List<TInput>> _cache = new Dictionary<int, List<TInput>>();
    private List<TInput> DataContext => SearchValue.Length >= MinCharacterCount ? Data : LocalSelected;

    // Componente HTML
    private bool IsMenuVisible = false;

    // El numero total de elementos en back
    private int DataTotalCount = 0;
    // El indice actual de la primera fila
    private int StartIndex = 0;
    // Lista actual mostrando
    private int Count = 0;
    // barrera de concurrencia
    private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
    // Timer de espera por cada pulsación
    private Timer _debounceTimer;
    //componente html
    private ElementReference DropdownButton;
    private ElementReference SearchBox;
    private ElementReference DropdownMenu;
    private IJSObjectReference module;
    private Virtualize<SearchableDropdownItemViewModel> virtualizeRef;
    private DotNetObjectReference<SearchableMultiDropdown<TInput, TOutput>> dotNetHelper;
    // Identificador único por instancia
    private Guid Identifier = Guid.NewGuid();
    private string MenuClass => IsMenuVisible ? "show" : "";
    private string SelectIdentifier => Identifier.ToString();

    /// <summary>
    /// SVG path data drawn by both the per-chip remove icon and the clear-all icon.
    /// </summary>
    private const string ClearIconPath = "M4.646 4.646a.5.5 0 0 1 .708 0L8 7.293l2.646-2.647a.5.5 0 0 1 .708.708L8.707 8l2.647 2.646a.5.5 0 0 1-.708.708L8 8.707l-2.646 2.647a.5.5 0 0 1-.708-.708L7.293 8 4.646 5.354a.5.5 0 0 1 0-.708";

    #endregion

    #region Render

    /// <summary>
    /// Builds the markup by hand. Each sequence number is fixed to one place in this method, and
    /// the chip loop reuses 13–30 on every pass. The diff depends on these numbers, so a new
    /// element needs numbers that no other place in the method uses.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", SelectIdentifier + "-dropdown");
        builder.AddAttribute(2, "class", "dropdown multiselect-dropdown");

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "class", "dropdown-toggle-custom form-select form-control");
        builder.AddAttribute(5, "type", "button");
        builder.AddAttribute(6, "aria-expanded", "false");
        // A false bool leaves the disabled attribute out of the rendered button.
        builder.AddAttribute(7, "disabled", IsDisabled);
        builder.AddElementReferenceCapture(8, element => DropdownButton = element);
        // Chips render only when both lists are non-empty. While LocalSelected is still empty, for
        // example before LoadSelectedData returns, the placeholder text is shown instead.
        if (SelectedOptions?.Count > 0 && LocalSelected?.Count > 0)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "d-flex align-items-center justify-content-between");

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "selected-Items-preview");
            foreach (var option in SelectedOptions)
            {
                // An entry of SelectedOptions gets a chip only when LocalSelected has an item whose
                // output matches it through OutputEquality.
                var index = LocalSelected.FindIndex(x => OutputEquality(OutputSelector(x), option));
                if (index < 0) continue;
                var inputItem = LocalSelected[index];
                builder.OpenElement(13, "button");
                builder.AddAttribute(14, "type", "button");
                builder.AddAttribute(15, "class", "btn btn-primary selected-item");
                builder.OpenElement(16, "label");
                builder.AddContent(17, TextSelector(inputItem));
                builder.CloseElement();
                builder.OpenElement(18, "span");
                builder.AddAttribute(19, "class", "badge text-bg-danger " + SelectIdentifier + "-clear-selection-btn");
                // The item is already selected, so ValueChanged removes it from both lists.
                builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ValueChanged(inputItem)));
                builder.AddEventPreventDefaultAttribute(21, "onclick", true);
                builder.AddEventStopPropagationAttribute(22, "onclick", true);
                builder.OpenElement(23, "svg");
                builder.AddAttribute(24, "class", SelectIdentifier + "-clear-selection-btn");
                builder.AddAttribute(25, "xmlns", "http://www.w3.org/2000/svg");
                builder.AddAttribute(26, "fill", "currentColor");
                builder.AddAttribute(27, "viewBox", "0 0 16 16");
                builder.OpenElement(28, "path");
                builder.AddAttribute(29, "class", SelectIdentifier + "-clear-selection-btn");
                builder.AddAttribute(30, "d", ClearIconPath);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "btn-group");
            builder.AddAttribute(33, "role", "group");
            builder.OpenElement(34, "button");
            builder.AddAttribute(35, "type", "button");
            builder.AddAttribute(36, "class", "btn btn-dark selected-total-count");
            builder.OpenElement(37, "span");
            // The badge counts LocalSelected, not SelectedOptions.
            builder.AddContent(38, LocalSelected.Count);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(39, "button");
            builder.AddAttribute(40, "type", "button");
            builder.AddAttribute(41, "class", "btn btn-dark " + SelectIdentifier + "-clear-selection-btn clear-all-selection");
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeselectAll));
            builder.AddEventPreventDefaultAttribute(43, "onclick", true);
            builder.AddEventStopPropagationAttribute(44, "onclick", true);
            builder.OpenElement(45, "svg");
            builder.AddAttribute(46, "class", SelectIdentifier + "-clear-selection-btn");
            builder.AddAttribute(47, "xmlns", "http://www.w3.org/2000/svg");
            builder.AddAttribute(48, "fill", "currentColor");
            builder.AddAttribute(49, "viewBox", "0 0 16 16");
            builder.OpenElement(50, "path");
            builder.AddAttribute(51, "class", SelectIdentifier + "-clear-selection-btn");
            builder.AddAttribute(52, "d", ClearIconPath);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        else
        {
            builder.AddContent(53, PlaceHolder);
        }
        builder.CloseElement();

        builder.OpenElement(54, "ul");
        builder.AddAttribute(55, "class", "dropdown-menu p-3 w-100 " + MenuClass);
        builder.AddElementReferenceCapture(56, element => DropdownMenu = element);

        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "search-container mb-2");
        builder.OpenElement(59, "input");
        builder.AddAttribute(60, "type", "search");
        builder.AddAttribute(61, "id", "searchBox");
        builder.AddAttribute(62, "class", "form-control");
        builder.AddAttribute(63, "placeholder", GetDisplayString("Search..."));
        builder.AddAttribute(64, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, filterOptions));
        // The value/onchange pair with SetUpdatesAttributeName acts as a bind on SearchValue.
        // oninput also sets SearchValue and starts the debounced search on every keystroke.
        builder.AddAttribute(65, "value", BindConverter.FormatValue(SearchValue));
        builder.AddAttribute(66, "onchange", EventCallback.Factory.CreateBinder(this, value => SearchValue = value, SearchValue));
        builder.SetUpdatesAttributeName("value");
        builder.AddElementReferenceCapture(67, element => SearchBox = element);
        builder.CloseElement();
        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "d-flex justify-content-between");
        builder.OpenElement(70, "label");
        builder.AddContent(71, $"{GetDisplayString("Showing")} {StartIndex + 1} {GetDisplayString("To")} {StartIndex + Count}");
        builder.CloseElement();
        builder.OpenElement(72, "label");
        builder.AddContent(73, $"{GetDisplayString("From")} {DataTotalCount}");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "options-container");
        // The checked list of selections is shown while the search is short, even when it is
        // empty, or whenever something is selected.
        if (SearchValue.Length < MinCharacterCount || LocalSelected?.Count > 0)
        {
            builder.OpenComponent<Virtualize<SearchableDropdownItemViewModel>>(76);
            // ViewData creates new view models on every render, so each row gets a new Guid for
            // its key and for the checkbox id that its label points to.
            builder.AddComponentParameter(77, "Items", ViewData(LocalSelected).ToList());
            builder.AddComponentParameter(78, "ItemContent", (RenderFragment<SearchableDropdownItemViewModel>)(item => itemBuilder =>
            {
                itemBuilder.OpenElement(79, "li");
                itemBuilder.AddAttribute(80, "class", "custom-select-item");
                itemBuilder.SetKey(item.Identifier);
                itemBuilder.OpenElement(81, "input");
                itemBuilder.AddAttribute(82, "class", "form-check-input");
                itemBuilder.AddAttribute(83, "type", "checkbox");
                itemBuilder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ValueChanged(item.Item)));
                // Every row here is selected, so the box is always checked, and a click removes
                // the item through ValueChanged.
                itemBuilder.AddAttribute(85, "checked");
                itemBuilder.AddAttribute(86, "id", item.Identifier);
                itemBuilder.CloseElement();
                itemBuilder.OpenElement(87, "label");
                itemBuilder.AddAttribute(88, "class", "multi-select-item-label");
                itemBuilder.AddAttribute(89, "for", item.Identifier);
                itemBuilder.AddAttribute(90, "title", TextSelector(item.Item));
                itemBuilder.AddContent(91, TextSelector(item.Item));
                itemBuilder.CloseElement();
                itemBuilder.CloseElement();
            }));
            builder.CloseComponent();
            if (LocalSelected?.Count > 0)
            {
                builder.AddMarkupContent(92, "<li><hr class=\"dropdown-divider\"></li>");
            }
        }
        builder.OpenComponent<Virtualize<SearchableDropdownItemViewModel>>(93);
        builder.AddComponentParameter(94, "SpacerElement", "li");
        // Rows come from LoadData, which pages through SearchDataConsumer. ItemSize 30 is the
        // height in pixels Virtualize assumes for each row.
        builder.AddComponentParameter(95, "ItemsProvider", new ItemsProviderDelegate<SearchableDropdownItemViewModel>(LoadData));
        builder.AddComponentParameter(96, "ItemSize", 30f);
        builder.AddComponentParameter(97, "ItemContent", (RenderFragment<SearchableDropdownItemViewModel>)(item => itemBuilder =>
        {
            itemBuilder.OpenElement(98, "li");
            itemBuilder.AddAttribute(99, "class", "custom-select-item");
            itemBuilder.SetKey(item.Identifier);
            itemBuilder.OpenElement(100, "input");
            itemBuilder.AddAttribute(101, "class", "form-check-input");
            itemBuilder.AddAttribute(102, "type", "checkbox");
            itemBuilder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ValueChanged(item.Item)));
            // Adds checked for selected items, and disabled for unselected ones once
            // MaxSelectionCount is reached.
            itemBuilder.AddMultipleAttributes(104, CheckboxStateAttributes(item.Item));
            itemBuilder.AddAttribute(105, "id", item.Identifier);
            itemBuilder.CloseElement();
            itemBuilder.OpenElement(106, "label");
            itemBuilder.AddAttribute(107, "class", "multi-select-item-label");
            itemBuilder.AddAttribute(108, "for", item.Identifier);
            itemBuilder.AddAttribute(109, "title", TextSelector(item.Item));
            itemBuilder.AddContent(110, TextSelector(item.Item));
            itemBuilder.CloseElement();
            itemBuilder.CloseElement();
        }));
        builder.AddComponentParameter(111, "Placeholder", (RenderFragment<PlaceholderContext>)(context => placeholderBuilder =>
        {
            placeholderBuilder.OpenElement(112, "li");
            placeholderBuilder.AddAttribute(113, "class", "custom-select-item");
            placeholderBuilder.AddContent(114, GetDisplayString("Loading"));
            placeholderBuilder.AddMarkupContent(115, "&hellip;");
            placeholderBuilder.CloseElement();
        }));
        builder.AddComponentParameter(116, "EmptyContent", (RenderFragment)(emptyBuilder =>
        {
            emptyBuilder.OpenElement(117, "li");
            emptyBuilder.AddAttribute(118, "class", "text-center");
            emptyBuilder.AddContent(119, GetDisplayString("NoRecordsMatchSearch"));
            emptyBuilder.CloseElement();
        }));
        // The captured reference is what filterOptions and OnParametersSetAsync call
        // RefreshDataAsync on. It is set only after this component has rendered.
        builder.AddComponentReferenceCapture(120, component => virtualizeRef = (Virtualize<SearchableDropdownItemViewModel>)component);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    #endregion

    #region Lifecycle and Data
    /// <summary>
    /// Runs the script setup once. The DotNetObjectReference lets script call ToggleMenuBlazor, and
    /// the module handle is kept for the handler calls in ToggleMenu and DisposeAsync.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            this.dotNetHelper = DotNetObjectReference.Create(this);
            await _js.InvokeVoidAsync("DotNetHelper.setDotNetHelper", this.dotNetHelper, SelectIdentifier);
            this.module = await _js.InvokeAsync<IJSObjectReference>("import", "./_content/LorreRio.MultiSelectComponent/StingraySearchableDropdown.js");
            // The last argument is false here and true in DisposeAsync.
            await module.InvokeVoidAsync("buttonClickEvent", DropdownButton, SelectIdentifier, false);
        }
    }
    /// <summary>
    /// Normalizes parameters before the first render. Options preselected by the parent have their
    /// items loaded here, so chips can show text.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (string.IsNullOrWhiteSpace(PlaceHolder)) PlaceHolder = GetDisplayString("Select");
        if (SelectedOptions == null) SelectedOptions = new List<TOutput>();
        if (MinCharacterCount <= 1) MinCharacterCount = 2;
        if (PageSize <= 20) PageSize = 20;
        if (SelectedOptions.Count > 0 && LocalSelected.Count == 0) await LoadSelectedData();
    }

    // Funcion helper para leer la cadena de localización
    // Si se olvidaron de inyectar el componente de localización retorna la llave
    private string GetDisplayString(string key) => Loc != null ? (Loc[key].Value ?? key) : key;


    /// <summary>
    /// Keeps LocalSelected in step with a SelectedOptions list changed by the parent. An emptied
    /// list clears the items, and an output with no matching item reloads them all. In both cases
    /// an active search is reset and the cache cleared, so the results reload unfiltered.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (SelectedOptions.Count == 0 && LocalSelected.Count > 0)
        {
            LocalSelected.Clear();
            if (SearchValue.Length >= MinCharacterCount)
            {
                SearchValue = string.Empty;
                _cache.Clear();
                await virtualizeRef.RefreshDataAsync();
            }
        } else if (SelectedOptions.Any(option => !LocalSelected.Any(x => OutputEquality(OutputSelector(x), option))))
        {
            await LoadSelectedData();
            if (SearchValue.Length >= MinCharacterCount)
            {
                SearchValue = string.Empty;
                _cache.Clear();
                await virtualizeRef.RefreshDataAsync();
            }
        }
    }

    /// <summary>
    /// A null input gives an empty sequence.
    /// </summary>
    private IEnumerable<SearchableDropdownItemViewModel> ViewData(IEnumerable<TInput>? data)
    {
        return data?.Select(x => new SearchableDropdownItemViewModel(x)) ?? Array.Empty<SearchableDropdownItemViewModel>();
    }


    /// <summary>
    /// Serves one Virtualize request by joining the cached or fetched pages that cover it and
    /// cutting out the requested rows. A failed fetch shows the error, sets the total to zero and
    /// returns no rows, and pages fetched earlier stay cached.
    /// </summary>
    private async ValueTask<ItemsProviderResult<SearchableDropdownItemViewModel>> LoadData(ItemsProviderRequest request)
    {
        await semaphore.WaitAsync();
        try
        {
            StartIndex = request.StartIndex;
            // Pages go to the cache that was current when this load began, so a page fetched for
            // an older search text never lands in the cache of a newer one.
            var cache = _cache;
            int pageIndex = request.StartIndex / PageSize;
            // The pages from pageIndex through the page of the last requested row. For example,
            // StartIndex 25, Count 10 and PageSize 20 give pageIndex 1 and pagesToLoad 1, so only
            // page 1 is read from the cache or fetched.
            int pagesToLoad = (request.StartIndex + request.Count - 1) / PageSize - pageIndex + 1;
            var items = new List<TInput>();
            for (var i = 0; i < pagesToLoad; ++i)
            {
                var currentPageIndex = pageIndex + i;
                if (!cache.TryGetValue(currentPageIndex, out var cachedPage))
                {
                    // The offset is the first row of the page. For example, page 2 with PageSize
                    // 20 asks for rows from offset 40.
                    var result = await SearchDataConsumer.Invoke(SearchValue.Length >= MinCharacterCount ? SearchValue : "", PageSize, currentPageIndex * PageSize);
                    if (result.Success)
                    {
                        DataTotalCount = result.Data.TotalCount;
                        // Each returned item's ToString() text is parsed as JSON into TInput. A
                        // null item list caches an empty page.
                        cachedPage = result.Data.Items?.Select(x => JsonConvert.DeserializeObject<TInput>(x.ToString())).ToList() ?? new List<TInput>();
                        cache[currentPageIndex] = cachedPage;
                    }
                    else
                    {
                        DataTotalCount = 0;
                        _ = ShowMessage(UiMessageLevelEnumDto.Error, result.ErrorMessage, "");
                        return new ItemsProviderResult<SearchableDropdownItemViewModel>(ViewData(Array.Empty<TInput>()), DataTotalCount);
                    }
                }
                items.AddRange(cachedPage);
            }
            // items starts at the first row of pageIndex, so the skip is the offset within that
            // page. For example, StartIndex 15 and Count 10 load pages 0 and 1 (40 rows), skip 15
            // and take rows 15 to 24.
            var view = ViewData(items.Skip(request.StartIndex - pageIndex * PageSize).Take(request.Count));
            Count = view.Count();
            // Re-renders the component so the Showing and From labels pick up the new StartIndex,
            // Count and DataTotalCount.
            StateHasChanged();
            return new ItemsProviderResult<SearchableDropdownItemViewModel>(view, DataTotalCount);

        }
        finally
        {
            semaphore.Release();
        }

    }

    /// <summary>
    /// Both lookups compare outputs through OutputEquality. Checked items are never disabled, so
    /// they can still be unchecked when the limit is reached.
    /// </summary>
    private Dictionary<string, object> CheckboxStateAttributes(TInput item)
    {
        var isChecked = SelectedOptions.Contains(OutputSelector(item), EqualityComparer<TOutput>.Create(OutputEquality));
        var checkLimitReached = MaxSelectionCount > 0 && SelectedOptions.Count >= MaxSelectionCount;
        Dictionary<string, object> dictionary = [];
        if (isChecked) dictionary.Add("checked", "");
        if (!isChecked && checkLimitReached) dictionary.Add("disabled", "");
        return dictionary;
    }

    /// <summary>
    /// Toggles one item. If its output is not selected, it is added to both lists unless the limit
    /// is reached. Otherwise every matching entry is removed from both lists. The parent is
    /// notified only when the item was added or removed.
    /// </summary>
    private async Task ValueChanged(TInput value)
    {
        if (!SelectedOptions.Contains(OutputSelector(value), EqualityComparer<TOutput>.Create(OutputEquality)))
        {
            if (MaxSelectionCount > 0 && SelectedOptions.Count >= MaxSelectionCount) return;
            LocalSelected.Add(value);
            SelectedOptions.Add(OutputSelector(value));
        }
        else
        {
            // Input items are matched with InputEquality, and outputs with OutputEquality on the
            // item's projected output.
            LocalSelected.RemoveAll(x => InputEquality(value, x));
            SelectedOptions.RemoveAll(x => OutputEquality(OutputSelector(value), x));
            StateHasChanged();
        }

        if (SelectedOptionsChanged.HasDelegate)
            await SelectedOptionsChanged.InvokeAsync(SelectedOptions);
    }

    /// <summary>
    /// Bound to oninput. Each keystroke disposes the pending timer, so only the last keystroke
    /// within 500 ms starts a search.
    /// </summary>
    private async Task filterOptions(ChangeEventArgs args)
    {
        SearchValue = args.Value.ToString();
        _debounceTimer?.Dispose();
        if (SearchValue.Length >= MinCharacterCount)
        {
            // The timer fires once, 500 ms after the last keystroke, because the period is
            // Timeout.Infinite. Its callback runs off the renderer's context, so the refresh and
            // StateHasChanged go through InvokeAsync. A new cache is created so pages from the
            // previous search text are not reused. The callback disposes its own timer, not a newer
            // one that a keystroke made while it was loading.
            Timer timer = null;
            _debounceTimer = timer = new Timer(async _ =>
            {
                this._cache = new Dictionary<int, List<TInput>>();
                await InvokeAsync(virtualizeRef.RefreshDataAsync);
                await InvokeAsync(StateHasChanged);
                timer.Dispose();
            }, null, 500, Timeout.Infinite);
            previousIsEmpty = false;
        }
        else
        {
            // For example, with a minimum of 3, deleting from "abc" to "ab" refreshes once to
            // unfiltered data, and deleting to "a" does nothing more.
            if (!previousIsEmpty)
            {
                previousIsEmpty = true;
                this._cache = new Dictionary<int, List<TInput>>();
                await virtualizeRef.RefreshDataAsync();
                StateHasChanged();
            }
        }

    }

    /// <summary>
    /// On success LocalSelected becomes the returned list itself. On failure it is emptied and the
    /// error message is shown without being awaited.
    /// </summary>
    private async Task LoadSelectedData()
    {
        var response = await LoadSelectedDataConsumer.Invoke(SelectedOptions);
        if (response.Success)
        {
            LocalSelected = response.Data;
        }
        else
        {
            LocalSelected = new();
            _ = ShowMessage(UiMessageLevelEnumDto.Error, response.ErrorMessage, "");
        }
    }

    private async Task DeselectAll()
    {
        // Both lists are cleared in place, and SelectedOptionsChanged is raised as ValueChanged does.
        LocalSelected.Clear();
        SelectedOptions.Clear();
        if (SelectedOptionsChanged.HasDelegate)
            await SelectedOptionsChanged.InvokeAsync(SelectedOptions);
    }

    #endregion

    #region HTML Event Helpers

    /// <summary>
    /// Flips visibility and re-renders, so MenuClass adds "show" before the search box gets focus.
    /// The outside-click handler is called with false when the menu opens and with true when it
    /// closes.
    /// </summary>
    [JSInvokable("ToggleMenuBlazor")]
    public async Task ToggleMenu()
    {
        IsMenuVisible = !IsMenuVisible;
        StateHasChanged();
        if (IsMenuVisible)
        {
            await SearchBox.FocusAsync();
            await module.InvokeVoidAsync("clickOutsideHandler", this.DropdownMenu, SelectIdentifier, false);
        }
        else
        {
            await module.InvokeVoidAsync("clickOutsideHandler", this.DropdownMenu, SelectIdentifier, true);
        }

    }

    async ValueTask IAsyncDisposable.DisposeAsync()
    {
        // A pending search is cancelled and the script's reference to this instance is released.
        _debounceTimer?.Dispose();
        dotNetHelper?.Dispose();
        // If the module was never imported, only the timer and the object reference are released.
        if (module == null) return;
        await module.InvokeVoidAsync("buttonClickEvent", this.DropdownButton, SelectIdentifier, true);
        await module.InvokeVoidAsync("clickOutsideHandler", this.DropdownMenu, SelectIdentifier, true);
        await module.DisposeAsync();
    }


    #endregion

    #region Helper Classes

    /// <summary>
    /// Wraps an item with a new Guid. The Guid serves as the row key and as the checkbox id that
    /// the label's for attribute points to.
    /// </summary>
    private class SearchableDropdownItemViewModel
    {
        public Guid Identifier { get; set; }
        public TInput Item { get; set; }

        public SearchableDropdownItemViewModel(TInput Item)
        {
            this.Item = Item;
            this.Identifier = Guid.NewGuid();
        }
    }

    #endregion
}
