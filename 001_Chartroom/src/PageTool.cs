namespace Chartroom.App;

/// <summary>A page operation of the Pages toolbar; each writes a new file.</summary>
public enum PageTool { RotateRight, RotateLeft, Rotate180, Delete, Extract, Move }
