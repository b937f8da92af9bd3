/*
 * Sends one alert through its NotifyService using given settings, returning a SendAttempt;
 * cancellable by token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace VALNOTRA.Desktop.Notifications;

public interface IAlertSender
{
    NotifyService Service { get; }
    Task<SendAttempt> SendAsync(AlertMessage message, NotificationSettings settings, CancellationToken ct);
}
