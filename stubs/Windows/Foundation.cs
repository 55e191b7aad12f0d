/*
 * Stand-in for Windows.Foundation: the typed event handler that WinRT events use.
 */
namespace Windows.Foundation;

public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
