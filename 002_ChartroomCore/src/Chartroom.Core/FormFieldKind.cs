namespace Chartroom.Core;

/// <summary>The form control kinds; anything else is <see cref="Other"/>.</summary>
public enum FormFieldKind { Text, CheckBox, Radio, Choice, Other }
