namespace LorreRio.MultiSelectComponent.Dtos;

/// <summary>
/// The level of a message handed to the host's cascaded ShowMessage.
/// </summary>
public enum UiMessageLevelEnumDto
{
    Error
}
