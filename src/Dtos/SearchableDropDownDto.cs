namespace LorreRio.MultiSelectComponent.Dtos;

/// <summary>
/// One page of search results. Each item is JSON text or a parsed JSON node whose string form is
/// its JSON, which the component turns into its TInput.
/// </summary>
public class SearchableDropDownDto
{
    public int TotalCount { get; set; }
    public List<object> Items { get; set; }
}
