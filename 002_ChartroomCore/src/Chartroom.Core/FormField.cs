namespace Chartroom.Core;

/// <summary>
/// A read-only view of one interactive form field discovered in a document's
/// AcroForm dictionary.
/// </summary>
public sealed record FormField(
    string Name,
    FormFieldKind Kind,
    string? Value,
    IReadOnlyList<string> Options,
    int Page,
    bool ReadOnly,
    bool Multiline);
