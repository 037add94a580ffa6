using System.Runtime.ExceptionServices;
using System.Text;

namespace Rebex.TlsProxy;

/// <summary>Helpers for working with <see cref="Exception"/> objects.</summary>
public static class ExceptionExtensions
{
    /// <summary>
    /// Reported exceptions are held weakly, so being reported does not keep an exception alive;
    /// dead entries are removed on the next UpdateIsReported.
    /// </summary>
    private static readonly ReaderWriterLockSlim exceptionReportedLocker = new ReaderWriterLockSlim (LockRecursionPolicy.NoRecursion);
    private static readonly List<WeakReference<Exception>> exceptionsReported = [];

    /// <summary>Gets or sets a value indicating whether this instance is reported.</summary>
    /// <param name="exception"><see cref="Exception"/> to get/set value on.</param>
    /// <param name="onlyIfReported">True to don't set the reported value.</param>
    /// <returns>True if reported, false otherwise.</returns>
    public static bool UpdateIsReported (this Exception exception, bool onlyIfReported)
    {
        bool value = false;
        exceptionReportedLocker.EnterWriteLock ();
        // Walks backwards so RemoveAt does not shift entries still to be checked.
        for (int i = exceptionsReported.Count - 1; i >= 0; i--)
        {
            WeakReference<Exception> reference = exceptionsReported[i];
            if (!reference.TryGetTarget (out Exception? target))
                exceptionsReported.RemoveAt (i);
            else if (target == exception)
                value = true;
        }
        if (!value && !onlyIfReported)
            exceptionsReported.Add (new WeakReference<Exception> (exception));
        exceptionReportedLocker.ExitWriteLock ();

        return value;
    }

    /// <summary>Logs this instance as an error.</summary>
    /// <param name="exception"><see cref="Exception"/> to log.</param>
    /// <returns>Current <paramref name="exception"/> instance.</returns>
    public static Exception LogAsError (this Exception exception)
    {
        // The ":l" format writes the message without quotes.
        Serilog.Log.Error ("{Message:l}", exception.Message);
        return Report (exception);
    }

    /// <summary>Reports an error.</summary>
    /// <param name="exception"><see cref="Exception"/> to report.</param>
    /// <param name="messageTemplate">Log message.</param>
    /// <param name="arguments">Message arguments.</param>
    /// <returns>Current <paramref name="exception"/> instance.</returns>
    public static Exception Report (this Exception exception, string messageTemplate, params object[] arguments)
    {
        Serilog.Log.Error (messageTemplate, arguments);
        return Report (exception);
    }

    /// <summary>Reports an error.</summary>
    /// <param name="exception"><see cref="Exception"/> to report.</param>
    /// <returns>Current <paramref name="exception"/> instance.</returns>
    public static Exception Report (this Exception exception)
    {
        UpdateIsReported (exception, false);
        return exception;
    }

    /// <summary>Returns the only (non-aggregate) inner exception for specified <see cref="AggregateException"/>.</summary>
    /// <param name="exception"><see cref="AggregateException"/> whose inner exception to return.</param>
    /// <returns>Only (non-aggregate) inner exception for specified <see cref="AggregateException"/>, or current <paramref name="exception"/> if there is none or more than one.</returns>
    public static Exception Unaggregate (this Exception exception)
    {
        while (exception is AggregateException aggregateException)
        {
            if (aggregateException.InnerExceptions.Count != 1)
                return aggregateException;

            exception = aggregateException.InnerException!;
        }

        return exception;
    }

    /// <summary>Returns detailed message of this instance and all inner exceptions.</summary>
    /// <param name="exception"><see cref="Exception"/> to get detailer message for.</param>
    /// <returns>Detailed message of <paramref name="exception"/> and all its inner exceptions.</returns>
    public static string GetMessage (this Exception exception)
    {
        string? lastMessage = null;
        StringBuilder message = new StringBuilder ();
        while (exception is not null)
        {
            if (exception.Message != lastMessage)
            {
                if (message.Length > 0)
                    message.Append (" ---> ");

                message.AppendFormat ("{0}: {1}", exception.GetType ().FullName, exception.Message);
                lastMessage = exception.Message;
            }

            exception = exception.InnerException!;
        }

        if (!message.EndsWith ('.'))
            message.Append ('.');

        return message.ToString ();
    }

    /// <summary>Returns representation of <paramref name="exception"/> as <see cref="string"/>.</summary>
    /// <param name="exception"><see cref="Exception"/> to return as <see cref="string"/>.</param>
    /// <param name="containsTypes">Types that must be in <paramref name="exception"/>, otherwise result of <see cref="Exception.ToString"/> for strinf is returned.</param>
    /// <returns>Shorted version of <paramref name="exception"/>.</returns>
    public static string GetShortReport (this Exception exception, Type[] containsTypes)
    {
        for (Exception? currentException = exception; currentException is not null; currentException = currentException.InnerException)
        {
            if (containsTypes.Contains (currentException.GetType ()))
                return GetMessage (exception);
        }

        return exception.ToString ();
    }

    /// <summary>Reduces aggregate exception to single exception.</summary>
    /// <param name="exception"><see cref="AggregateException"/> to reduce.</param>
    /// <returns>Reduced exception.</returns>
    public static Exception Reduce (this Exception exception)
    {
        while (exception?.InnerException is not null)
        {
            exception = exception.InnerException;
        }
        return exception!;
    }
}
