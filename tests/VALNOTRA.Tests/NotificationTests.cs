using System.Net;
using VALNOTRA.Desktop.Notifications;
using Xunit;

namespace VALNOTRA.Tests;

public sealed class NotificationTests
{
    /// <summary>Answers each request with the next queued response and keeps what was sent.</summary>
    sealed class FakeHandler(params Func<HttpResponseMessage>[] answers) : HttpMessageHandler
    {
        public readonly List<(Uri Url, string Body)> Sent = new();
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            Sent.Add((r.RequestUri!, r.Content is null ? "" : await r.Content.ReadAsStringAsync(ct)));
            return answers[Math.Min(Sent.Count - 1, answers.Length - 1)]();
        }
    }

    static AlertMessage Msg(AlertPriority p = AlertPriority.Urgent) =>
        new("bradetro.harvest.died", AlertApp.Harvest, "Died", "at the docks", p, ["harvest"], "Ayla", "bradetro.harvest.died");

    static NotificationSettings Settings() => new()
    {
        Pushover = { Enabled = true, UserKey = "user-key-1", AppToken = "app-token-1" },
        Discord = { Enabled = true, WebhookUrl = "https://discord.com/api/webhooks/123/tok-EN" },
    };

    [Fact]
    public async Task Pushover_retries_a_5xx_once_and_reports_sent()
    {
        var h = new FakeHandler(() => new HttpResponseMessage(HttpStatusCode.BadGateway), () => new HttpResponseMessage(HttpStatusCode.OK));
        var waits = new List<TimeSpan>();
        var b = new AlertBroadcaster([new PushoverSender(new HttpClient(h))], delay: (t, _) => { waits.Add(t); return Task.CompletedTask; });

        var results = await b.BroadcastAsync(Msg(), Settings(), new HashSet<NotifyService> { NotifyService.Pushover });

        Assert.Equal(DeliveryOutcome.Sent, results.Single(r => r.Service == NotifyService.Pushover).Outcome);
        Assert.Equal(DeliveryOutcome.Skipped, results.Single(r => r.Service == NotifyService.Discord).Outcome);
        Assert.Equal(2, h.Sent.Count);
        Assert.Equal(new[] { TimeSpan.FromSeconds(5) }, waits);
        Assert.Equal(PushoverSender.Endpoint, h.Sent[0].Url.ToString());
        Assert.Contains("priority=2", h.Sent[0].Body);
        Assert.Contains("retry=60", h.Sent[0].Body);
    }

    [Fact]
    public async Task Discord_429_waits_per_retry_after_and_gives_up_past_the_cap()
    {
        HttpResponseMessage Limited(string s) => new(HttpStatusCode.TooManyRequests) { Content = new StringContent("{\"retry_after\":" + s + "}") };
        var h = new FakeHandler(() => Limited("7.5"), () => Limited("30"));
        var waits = new List<TimeSpan>();
        var b = new AlertBroadcaster([new DiscordSender(new HttpClient(h))], delay: (t, _) => { waits.Add(t); return Task.CompletedTask; }, maxAttempts: 3);

        var r = (await b.BroadcastAsync(Msg(AlertPriority.High), Settings())).Single(x => x.Service == NotifyService.Discord);

        Assert.Equal(DeliveryOutcome.Failed, r.Outcome);
        Assert.Equal(2, h.Sent.Count);            // the second answer asks for 30 s, over the 15 s cap
        Assert.Equal(new[] { TimeSpan.FromSeconds(7.5) }, waits);
        Assert.Contains("\"allowed_mentions\":{\"parse\":[]}", h.Sent[0].Body);
        Assert.StartsWith("{\"content\":\"[HIGH] **Ayla: Died**", h.Sent[0].Body);
        Assert.Same(r, b.LastResult(NotifyService.Discord));
    }

    [Fact]
    public async Task Permanent_failures_are_not_retried_and_pushover_429_is_permanent()
    {
        var h = new FakeHandler(() => new HttpResponseMessage(HttpStatusCode.TooManyRequests));
        var b = new AlertBroadcaster([new PushoverSender(new HttpClient(h))], delay: (_, _) => Task.CompletedTask);
        var r = (await b.BroadcastAsync(Msg(), Settings(), new HashSet<NotifyService> { NotifyService.Pushover })).First();
        Assert.Equal(DeliveryOutcome.Failed, r.Outcome);
        Assert.Contains("monthly message limit", r.Detail);
        Assert.Single(h.Sent);
    }

    [Fact]
    public async Task Hub_routes_dedups_for_two_minutes_and_records_history()
    {
        var dir = Directory.CreateTempSubdirectory("hub-").FullName;
        try
        {
            var now = new DateTime(2026, 3, 14, 12, 0, 0, DateTimeKind.Utc);
            var h = new FakeHandler(() => new HttpResponseMessage(HttpStatusCode.OK));
            var hub = new NotificationHub(new NotificationSettingsStore(Path.Combine(dir, "s.json")),
                new NotificationHistoryStore(Path.Combine(dir, "h.json"), () => now),
                new AlertBroadcaster([new PushoverSender(new HttpClient(h))], () => now), () => now);
            hub.Settings.Pushover = Settings().Pushover;

            var first = await hub.RaiseAsync("bradetro.harvest.died", "Ayla", "key user-key-1 leaked");
            Assert.Null(first.Suppressed);
            Assert.Equal("key <secret> leaked", first.Body);
            now = now.AddSeconds(119);
            Assert.StartsWith("duplicate", (await hub.RaiseAsync("bradetro.harvest.died", "Ayla", "key user-key-1 leaked")).Suppressed);
            Assert.Null((await hub.RaiseAsync("bradetro.harvest.died", "Brin", "key user-key-1 leaked")).Suppressed);
            now = now.AddSeconds(1);
            Assert.Null((await hub.RaiseAsync("bradetro.harvest.died", "Ayla", "key user-key-1 leaked")).Suppressed);
            Assert.Equal("alert is off", (await hub.RaiseAsync("bradetro.combat.tell_own", "Ayla", "hi")).Suppressed);
            Assert.Null(await hub.RaiseAsync("no.such.alert", "Ayla", "x"));

            var again = await hub.SendAgainAsync(first.EntryId);
            Assert.Equal(first.EntryId, again.RepeatOf);
            Assert.Null(again.Suppressed);
            Assert.Equal(4, h.Sent.Count);
            Assert.Equal(6, new NotificationHistoryStore(Path.Combine(dir, "h.json"), () => now).Entries.Count);
            Assert.DoesNotContain("user-key-1", File.ReadAllText(Path.Combine(dir, "h.json")));
        }
        finally { Directory.Delete(dir, true); }
    }
}
