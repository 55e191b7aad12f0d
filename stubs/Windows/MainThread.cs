/*
 * Stand-in for the Windows half of MAUI Essentials' MainThread, which on Windows queues work on the
 * UI thread's dispatcher queue; the portable Essentials build that net10.0 gets throws instead.
 * The host hands it the main loop's context, and src aliases MainThread to this class.
 */
namespace Stubs;

public static class MainThread
{
    public static SynchronizationContext? Context { get; set; }

    public static void BeginInvokeOnMainThread(Action action)
    {
        if (SynchronizationContext.Current == Context)
            action();
        else
            Context!.Post(_ => action(), null);
    }
}
