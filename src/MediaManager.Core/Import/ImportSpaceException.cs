namespace MediaManager.Core;

/// <summary>
/// Raised when the space at a location cannot be read or does not suffice for an import.
/// </summary>
public sealed class ImportSpaceException(string location, ulong? required = null, ulong? available = null)
    : IOException(location)
{
    public string Location { get; } = location;

    public ulong? Required { get; } = required;

    public ulong? Available { get; } = available;
}
