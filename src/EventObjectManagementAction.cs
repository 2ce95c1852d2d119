/// <summary>
/// Choices for an event object: none, create, destroy or replace.
/// </summary>
public enum EventObjectManagementAction { None, Create, Destroy, Replace }
