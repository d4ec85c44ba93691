namespace LorreRio.MultiSelectComponent.Dtos;

/// <summary>
/// What the host's data consumers return: the data, or Success false with the ErrorMessage that
/// the component shows.
/// </summary>
public class CommonApiResponse<T>
{
    public bool Success { get; set; }
    public T Data { get; set; }
    public string ErrorMessage { get; set; }
}
