namespace RalvaNo.Core.Models;

/// <summary>
/// One bindable shortcut command: its persisted <c>Id</c>, the <c>Group</c> it is listed under, its display <c>Label</c>, and its
/// chord strings (<see cref="KeyChord"/> form) for Windows and Mac; either list may be empty.
/// </summary>
public sealed record ShortcutCommand(string Id, string Group, string Label, string[] Windows, string[] Mac);
