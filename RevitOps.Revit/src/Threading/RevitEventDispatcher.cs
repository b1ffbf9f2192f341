/*
 * Queues delegates onto the Revit API thread through one external event and returns their results
 * as tasks. Both DispatchAsync overloads wrap the caller's delegate into a callback that returns
 * an object. The event runs that callback through ExecuteOnRevitThread, which builds a
 * RevitExecutionContext around the UIApplication it receives. DispatchInTransactionAsync runs on
 * top of the generic overload: inside the callback it starts, commits or rolls back a Transaction
 * on the active document and reports the result, any error message and any captured warnings as a
 * TransactionOutcome.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Nice3point.Revit.Toolkit.External;
using Nice3point.Revit.Toolkit;
using RevitOps.Core.Abstractions;

namespace RevitOps.Revit.Threading
{
    /// <summary>
    /// Revit ExternalEvent-based dispatcher that marshals calls onto the Revit API thread.
    /// </summary>
    public sealed class RevitEventDispatcher : IRevitEventDispatcher
    {
        /// <summary>
        /// One event instance serves every dispatch. Its payload is the wrapped callback, and its
        /// completion value is whatever that callback returns, boxed as object.
        /// </summary>
        private readonly AsyncRequestExternalEvent<Func<RevitExecutionContext, object?>, object?> _requestEvent;

        public RevitEventDispatcher()
        {
            // With AllowDirectInvocation, a request raised while Revit is already in API mode can
            // run its handler at once instead of waiting for the event.
            _requestEvent = new AsyncRequestExternalEvent<Func<RevitExecutionContext, object?>, object?>(ExecuteOnRevitThread, ExternalEventOptions.AllowDirectInvocation);
        }

        /// <summary>
        /// Gets a value indicating whether the code is currently executing within the main Revit API thread context.
        /// </summary>
        public bool IsInRevitContext => RevitContext.IsRevitInApiMode;

        /// <summary>
        /// Dispatches an action onto the Revit API thread.
        /// </summary>
        public async Task DispatchAsync(Action<IRevitExecutionContext> action, CancellationToken cancellationToken = default)
        {
            if (action is null) throw new ArgumentNullException(nameof(action));

            await _requestEvent.RaiseAsync(ctx =>
            {
                action(ctx);
                return null;
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Dispatches a synchronous function onto the Revit API thread.
        /// </summary>
        public async Task<TResult> DispatchAsync<TResult>(Func<IRevitExecutionContext, TResult> func, CancellationToken cancellationToken = default)
        {
            if (func is null) throw new ArgumentNullException(nameof(func));

            var result = await _requestEvent.RaiseAsync(ctx =>
            {
                return func(ctx);
            }, cancellationToken).ConfigureAwait(false);

            // Results travel boxed. For example, a returned int 3 arrives as object 3 and this
            // cast unboxes it back to 3.
            return (TResult)result!;
        }

        /// <summary>
        /// Dispatches a transactional model modification wrapped in a Revit Transaction.
        /// </summary>
        public Task<TransactionOutcome<TResult>> DispatchInTransactionAsync<TResult>(
            string transactionName,
            Func<IRevitExecutionContext, TResult> func,
            bool suppressNonFatalWarnings = false,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(transactionName))
            {
                throw new ArgumentException("Transaction name is required.", nameof(transactionName));
            }

            if (func is null)
            {
                throw new ArgumentNullException(nameof(func));
            }

            return DispatchAsync(ctx =>
            {
                // The cast holds because ExecuteOnRevitThread is the only place that creates the
                // contexts passed to these callbacks.
                var revitCtx = (RevitExecutionContext)ctx;
                // This call sits outside the try, so with no open document the
                // InvalidOperationException faults the returned task instead of producing a failed
                // outcome.
                var doc = revitCtx.RequireActiveDocument();

                // The suppressor gets this same list. It fills while Commit processes failures,
                // and every outcome below carries it.
                var capturedWarnings = new List<string>();
                using var transaction = new Transaction(doc, transactionName);

                if (suppressNonFatalWarnings)
                {
                    var failureOptions = transaction.GetFailureHandlingOptions();
                    failureOptions.SetFailuresPreprocessor(new NonFatalWarningSuppressor(capturedWarnings));
                    // Asks Revit to clear the recorded failures if the transaction is rolled back.
                    failureOptions.SetClearAfterRollback(true);
                    transaction.SetFailureHandlingOptions(failureOptions);
                }

                try
                {
                    transaction.Start();
                    var result = func(revitCtx);

                    // Revit runs failure processing, including the suppressor, during Commit. Any
                    // status other than Committed becomes a failed outcome whose message names
                    // that status.
                    var status = transaction.Commit();
                    if (status == TransactionStatus.Committed)
                    {
                        return new TransactionOutcome<TResult>(true, result, null, capturedWarnings);
                    }
                    else
                    {
                        return new TransactionOutcome<TResult>(false, default!, $"Transaction ended with status {status}.", capturedWarnings);
                    }
                }
                catch (Exception ex)
                {
                    // Only a transaction that is still started is rolled back, because the
                    // exception may come before Start succeeds or after Commit has already ended
                    // it.
                    if (transaction.GetStatus() == TransactionStatus.Started)
                    {
                        transaction.RollBack();
                    }
                    return new TransactionOutcome<TResult>(false, default!, ex.Message, capturedWarnings);
                }
            }, cancellationToken);
        }

        private static object? ExecuteOnRevitThread(UIApplication uiApp, Func<RevitExecutionContext, object?> callback)
        {
            var context = new RevitExecutionContext(uiApp);
            return callback(context);
        }

        /// <summary>
        /// Deletes only failures of Warning severity and leaves every other severity to Revit's
        /// normal handling. Returning Continue lets the commit go ahead.
        /// </summary>
        internal sealed class NonFatalWarningSuppressor : IFailuresPreprocessor
        {
            private readonly List<string> _capturedWarnings;

            public NonFatalWarningSuppressor(List<string> capturedWarnings)
            {
                _capturedWarnings = capturedWarnings;
            }

            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                var failures = failuresAccessor.GetFailureMessages();
                foreach (var failure in failures)
                {
                    var severity = failure.GetSeverity();
                    if (severity == FailureSeverity.Warning)
                    {
                        // The text is recorded before DeleteWarning, so the outcome still lists
                        // each warning that was removed.
                        _capturedWarnings.Add(failure.GetDescriptionText());
                        failuresAccessor.DeleteWarning(failure);
                    }
                }

                return FailureProcessingResult.Continue;
            }
        }
    }
}
