using System;
using System.Threading;
using System.Threading.Tasks;

namespace RevitOps.Core.Abstractions
{
    /// <summary>
    /// Outcome of a dispatched Revit transaction.
    /// </summary>
    public sealed record TransactionOutcome<TResult>(
        bool Committed,
        TResult Value,
        string ErrorMessage,
        System.Collections.Generic.IReadOnlyList<string> SuppressedWarnings);

    /// <summary>
    /// Bridges background async code into a safe, serialized Revit context execution queue.
    /// </summary>
    public interface IRevitEventDispatcher
    {
        /// <summary>
        /// True if executing inside a Revit API call on the main thread.
        /// </summary>
        bool IsInRevitContext { get; }

        /// <summary>
        /// Dispatches a void read operation and waits for completion.
        /// </summary>
        Task DispatchAsync(Action<IRevitExecutionContext> action, CancellationToken cancellationToken = default);

        /// <summary>
        /// Dispatches a read operation that returns a value and waits for completion.
        /// </summary>
        Task<TResult> DispatchAsync<TResult>(Func<IRevitExecutionContext, TResult> func, CancellationToken cancellationToken = default);

        /// <summary>
        /// Dispatches a write operation wrapped in a Revit transaction.
        /// </summary>
        Task<TransactionOutcome<TResult>> DispatchInTransactionAsync<TResult>(
            string transactionName,
            Func<IRevitExecutionContext, TResult> func,
            bool suppressNonFatalWarnings = false,
            CancellationToken cancellationToken = default);
    }
}
