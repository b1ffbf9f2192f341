/*
 * Stand-in for Nice3point.Revit.Toolkit's external events and RevitContext, with the Revit API
 * thread they post to (not Revit): one thread runs every queued request in turn with the session's
 * UIApplication, as Revit runs external events on its main thread.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;

namespace Nice3point.Revit.Toolkit
{
    public static class RevitContext
    {
        [ThreadStatic] private static bool _inApiMode;
        private static volatile bool _apiThreadBusy;

        /// <summary>As in Revit, API mode holds for every thread while the API thread runs add-in code.</summary>
        public static bool IsRevitInApiMode => _apiThreadBusy;

        /// <summary>Stand-in only: the session whose API thread runs requests.</summary>
        public static UIApplication? Session { get; set; }

        private static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
        private static Thread? _apiThread;
        private static readonly object Gate = new object();

        /// <summary>Stand-in only: runs the action on the API thread and waits for it.</summary>
        public static T RunOnApiThread<T>(Func<UIApplication, T> action)
        {
            var session = Session ?? throw new InvalidOperationException("No Revit session is running.");
            if (_inApiMode) return action(session);
            var done = new TaskCompletionSource<T>();
            Post(() =>
            {
                try { done.SetResult(action(session)); }
                catch (Exception ex) { done.SetException(ex); }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        internal static void Post(Action action)
        {
            lock (Gate)
            {
                if (_apiThread is null)
                {
                    _apiThread = new Thread(() =>
                    {
                        _inApiMode = true;
                        foreach (var work in Queue.GetConsumingEnumerable())
                        {
                            _apiThreadBusy = true;
                            try { work(); } finally { _apiThreadBusy = false; }
                        }
                    }) { IsBackground = true, Name = "Revit API" };
                    _apiThread.Start();
                }
            }
            Queue.Add(action);
        }
    }
}

namespace Nice3point.Revit.Toolkit.External
{
    [Flags]
    public enum ExternalEventOptions { None = 0, AllowDirectInvocation = 1 }

    public sealed class AsyncRequestExternalEvent<TRequest, TResponse>
    {
        private readonly Func<UIApplication, TRequest, TResponse> _handler;
        private readonly ExternalEventOptions _options;

        public AsyncRequestExternalEvent(Func<UIApplication, TRequest, TResponse> handler, ExternalEventOptions options = ExternalEventOptions.None)
        {
            _handler = handler;
            _options = options;
        }

        public Task<TResponse> RaiseAsync(TRequest request, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var session = RevitContext.Session ?? throw new InvalidOperationException("No Revit session is running.");
            if (RevitContext.IsRevitInApiMode && (_options & ExternalEventOptions.AllowDirectInvocation) != 0)
            {
                return Task.FromResult(_handler(session, request));
            }

            var completion = new TaskCompletionSource<TResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            var registration = cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken));
            // Work runs as soon as the API thread takes it from the queue, while Revit runs a
            // raised external event only when it next reaches an idle point.
            RevitContext.Post(() =>
            {
                try
                {
                    if (!completion.Task.IsCompleted) completion.TrySetResult(_handler(session, request));
                }
                catch (Exception ex)
                {
                    completion.TrySetException(ex);
                }
                finally
                {
                    registration.Dispose();
                }
            });
            return completion.Task;
        }
    }
}
