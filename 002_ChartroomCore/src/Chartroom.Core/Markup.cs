namespace Chartroom.Core;

/// <summary>The two tracked-markup kinds.</summary>
public enum MarkupKind { Highlight, Note }
