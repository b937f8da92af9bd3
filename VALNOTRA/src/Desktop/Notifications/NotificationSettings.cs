using System.Collections.Generic;

namespace VALNOTRA.Desktop.Notifications
{
    /// <summary>Pushover. Both of its fields are secrets.</summary>
    public sealed class PushoverConfig
    {
        public bool Enabled { get; set; }
        public string UserKey { get; set; } = "";
        public string AppToken { get; set; } = "";

        /// <summary>
        /// Both the user key and the token must be non-blank to count as set up.
        /// </summary>
        public bool IsConfigured => !string.IsNullOrWhiteSpace(UserKey) && !string.IsNullOrWhiteSpace(AppToken);
    }

    /// <summary>
    /// ntfy. Server and Topic are not secret (a topic is an address). The access token is.
    /// </summary>
    public sealed class NtfyConfig
    {
        public const string DefaultServer = "https://ntfy.sh";

        public bool Enabled { get; set; }
        /// <summary>
        /// Used when the user gives no server of their own.
        /// </summary>
        public string Server { get; set; } = DefaultServer;
        public string Topic { get; set; } = "";
        public string AccessToken { get; set; } = "";

        /// <summary>
        /// The access token is optional. A topic on a valid server is enough.
        /// </summary>
        public bool IsConfigured =>
            !string.IsNullOrWhiteSpace(Topic) && NtfySender.TryServerUri(Server, out _);
    }

    /// <summary>Discord. The webhook URL is a secret: anyone holding it can post to the channel.</summary>
    public sealed class DiscordConfig
    {
        public bool Enabled { get; set; }
        public string WebhookUrl { get; set; } = "";

        /// <summary>
        /// Enabled alone is not enough, because the URL must pass DiscordSender.IsWebhookUrl.
        /// </summary>
        public bool IsConfigured => DiscordSender.IsWebhookUrl(WebhookUrl);
    }

    /// <summary>
    /// A per-alert override. Any field left null inherits from the alert's own default.
    /// </summary>
    public sealed class AlertPreference
    {
        /// <summary>
        /// null inherits the alert's default. False switches the alert off, but it is still
        /// recorded.
        /// </summary>
        public bool? On { get; set; }
        public AlertPriority? Priority { get; set; }
        /// <summary>null = the alert's default destinations.</summary>
        public List<NotifyService> Services { get; set; }
    }
}
