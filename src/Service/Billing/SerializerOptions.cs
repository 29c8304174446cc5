using System.Text.Json;

namespace Service.Billing;

/// <summary>
/// The JSON the licensing server speaks and the licence cache keeps: member names as the records
/// declare them, read in any letter case.
/// </summary>
public static class SerializerOptions
{
    public static JsonSerializerOptions Options { get; } = new() { PropertyNameCaseInsensitive = true };
}

/// <summary>
/// The same JSON laid out for a person to read, for files such as the report queue.
/// </summary>
public static class JsonOptions
{
    public static JsonSerializerOptions Indented() => new(SerializerOptions.Options) { WriteIndented = true };
}
