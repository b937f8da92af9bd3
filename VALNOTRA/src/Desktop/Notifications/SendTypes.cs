using System;

namespace VALNOTRA.Desktop.Notifications
{
    /// <summary>
    /// One event, ready for the channels. The routing decided its priority and
    /// tags before this object was built.
    /// </summary>
    public sealed record AlertMessage(
        string Id,
        AlertApp App,
        string Title,
        string Body,
        AlertPriority Priority,
        System.Collections.Generic.IReadOnlyList<string> Tags,
        string Character,
        string EventType);

    /// <summary>One row of the ledger: what was done, to where, and what came back.</summary>
    public sealed record DeliveryResult(
        NotifyService Service,
        DeliveryOutcome Outcome,
        string Detail,
        DateTime AtUtc);

    /// <summary>What one attempt against one service came to.</summary>
    /// <param name="Ok">Delivered.</param>
    /// <param name="Retryable">Worth retrying.</param>
    /// <param name="Detail">Short description of the outcome.</param>
    /// <param name="RetryAfter">How long the service asked to wait, if it did.</param>
    public sealed record SendAttempt(bool Ok, bool Retryable, string Detail, TimeSpan? RetryAfter = null)
    {
        /// <summary>
        /// A success is never retryable.
        /// </summary>
        public static SendAttempt Success(string detail = "sent") => new SendAttempt(true, false, detail);
        /// <summary>
        /// A refusal that retrying will not change.
        /// </summary>
        public static SendAttempt Permanent(string detail) => new SendAttempt(false, false, detail);
        /// <summary>
        /// The only factory that sets Retryable. A null after means the service asked for no
        /// particular wait.
        /// </summary>
        public static SendAttempt Temporary(string detail, TimeSpan? after = null) => new SendAttempt(false, true, detail, after);
    }
}
