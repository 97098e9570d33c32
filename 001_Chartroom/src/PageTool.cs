namespace Chartroom.App;

/// <summary>A page operation applied to the in-memory recipe.</summary>
public enum PageTool { RotateRight, RotateLeft, Rotate180, Delete, Extract, Move }
