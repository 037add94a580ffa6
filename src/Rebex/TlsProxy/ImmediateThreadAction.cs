using System.Reactive.Disposables;

namespace Rebex.TlsProxy;

/// <summary>Singleton class for [un+]registering immediate action for a thread.</summary>
public static class ImmediateThreadAction
{
    /// <summary>
    /// One stack per thread, made on the thread's first use.
    /// </summary>
    [ThreadStatic]
    private static Stack<IImmediateThreadAction>? value;

    private const string textSecretKey = "abcdef";

    /// <summary>Denotes whether there is an immediate thread action stack for current thread.</summary>
    /// <param name="action">Immediate thread action to test.</param>
    /// <returns>True if current stack contains <paramref name="action"/>, fals otherwise.</returns>
    public static bool Contains (IImmediateThreadAction action) => value?.Contains (action) == true;

    /// <summary>Registers immediate thread action for a thread.</summary>
    /// <param name="actions">Immediate thread actions to register.</param>
    /// <returns><see cref="IDisposable"/> that can be used to unregister registered immediate thread actions, when they are no longer needed.</returns>
    public static IDisposable Register (params IImmediateThreadAction[] actions)
    {
        Stack<IImmediateThreadAction> stack = value ??= new Stack<IImmediateThreadAction> ();
        foreach (IImmediateThreadAction action in actions)
            stack.Push (action);

        return Disposable.Create (() =>
        {
            for (int i = 0; i < actions.Length; i++)
                stack.Pop ();
        });
    }
}

/// <summary>An action registered for a thread by <see cref="ImmediateThreadAction"/>.</summary>
public interface IImmediateThreadAction
{
}
