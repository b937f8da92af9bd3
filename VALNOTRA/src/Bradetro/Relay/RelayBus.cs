/*
 * Routes string messages by topic name, ignoring case, to in-process handlers and to any connected
 * transports. Publish counts a message as sent, raises MessagePublished (which is how
 * ConnectTransport sends it outward), then runs the local handlers. Deliver handles a message
 * arriving from a transport and runs only the local handlers, so the bus does not raise it on
 * MessagePublished. Subscribe and Unsubscribe share one lock and replace the topic's handler
 * array, while delivery reads the current array without locking.
 */
using System.Collections.Concurrent;

namespace VALNOTRA.Bradetro.Relay;

// In-process topic bus. The subscribers of a topic are a copy-on-write array, so delivery
// takes no lock; a subscriber that throws is counted and skipped, the others still run.
public sealed class RelayBus
{
    public const string GroupName = "ogre_everquest2";

    /// <summary>
    /// A stored array is never changed. Writers build a new one under _subscribeGate, so a delivery
    /// already looping over the older array finishes on it, and a handler added or removed
    /// mid-delivery takes effect from the next message.
    /// </summary>
    private readonly ConcurrentDictionary<string, Action<RelayMessage>[]> _subscribers =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _subscribeGate = new();
    // Per topic: [0] = published here, [1] = delivered from a transport.
    private readonly ConcurrentDictionary<string, long[]> _topicStats =
        new(StringComparer.OrdinalIgnoreCase);

    private int _publishedCount;
    private int _receivedCount;
    private long _subscriberFaultCount;
    private volatile string _lastSubscriberFault;

    public int PublishedCount => Volatile.Read(ref _publishedCount);
    public int ReceivedCount => Volatile.Read(ref _receivedCount);
    public long SubscriberFaultCount => Interlocked.Read(ref _subscriberFaultCount);
    public string LastSubscriberFault => _lastSubscriberFault;

    public Action<string> Breadcrumb { get; set; }

    public event Action<RelayMessage> MessagePublished;

    /// <summary>
    /// GetOrAdd creates the two-slot array the first time a topic is used. The increment then hits
    /// that slot in place, so concurrent bumps on one topic are not lost.
    /// </summary>
    private void Bump(string topic, int slot)
        => Interlocked.Increment(ref _topicStats.GetOrAdd(topic, _ => new long[2])[slot]);

    /// <summary>
    /// A null topic, or one never used, reads 0 rather than throwing.
    /// </summary>
    public long SentOn(string topic)
        => topic is not null && _topicStats.TryGetValue(topic, out var stats) ? Interlocked.Read(ref stats[0]) : 0;

    public long ReceivedOn(string topic)
        => topic is not null && _topicStats.TryGetValue(topic, out var stats) ? Interlocked.Read(ref stats[1]) : 0;

    public IDisposable Subscribe(string topic, Action<RelayMessage> handler)
    {
        if (string.IsNullOrEmpty(topic)) throw new ArgumentException("topic required", nameof(topic));
        ArgumentNullException.ThrowIfNull(handler);
        lock (_subscribeGate)
        {
            _subscribers.TryGetValue(topic, out var current);
            current ??= Array.Empty<Action<RelayMessage>>();
            // With handlers [a, b], a third subscribe stores a new array [a, b, c]. The same
            // handler subscribed twice is stored twice and runs twice per message.
            var next = new Action<RelayMessage>[current.Length + 1];
            Array.Copy(current, next, current.Length);
            next[current.Length] = handler;
            _subscribers[topic] = next;
        }
        return new Subscription(this, topic, handler);
    }

    // Local publish: counted as sent, handed to any connected transport, then delivered here.
    public int Publish(string topic, string payload)
    {
        if (string.IsNullOrEmpty(topic)) throw new ArgumentException("topic required", nameof(topic));
        Interlocked.Increment(ref _publishedCount);
        Bump(topic, 0);
        var msg = new RelayMessage(topic, payload);
        RaisePublishedIsolated(msg);
        return DeliverLocal(msg);
    }

    private void RaisePublishedIsolated(RelayMessage msg)
    {
        var handlers = MessagePublished;
        if (handlers is null) return;
        // Each delegate runs inside its own try, so a throwing transport Send or other listener
        // does not stop the rest, nor the local delivery that Publish does next.
        foreach (var d in handlers.GetInvocationList())
        {
            try { ((Action<RelayMessage>)d)(msg); }
            catch (Exception e) { OnSubscriberFault("MessagePublished(" + msg.Topic + ")", e); }
        }
    }

    // A message from a transport: counted as received and delivered to local subscribers only.
    public int Deliver(string topic, string payload)
    {
        if (string.IsNullOrEmpty(topic)) throw new ArgumentException("topic required", nameof(topic));
        Interlocked.Increment(ref _receivedCount);
        Bump(topic, 1);
        return DeliverLocal(new RelayMessage(topic, payload));
    }

    public IDisposable ConnectTransport(IRelayTransport transport)
    {
        ArgumentNullException.ThrowIfNull(transport);
        Action<RelayMessage> outbound = transport.Send;
        // The inbound lambda goes through Deliver, so messages arriving from the transport are
        // counted as received and are not raised on MessagePublished, which would send them back
        // out.
        Action<RelayMessage> inbound = m => Deliver(m.Topic, m.Payload);
        MessagePublished += outbound;
        transport.Received += inbound;
        return new TransportLink(this, transport, outbound, inbound);
    }

    private int DeliverLocal(RelayMessage msg)
    {
        // Returns the number of handlers that ran without throwing; a topic with no subscribers
        // returns 0.
        if (!_subscribers.TryGetValue(msg.Topic, out var handlers) || handlers.Length == 0) return 0;
        var delivered = 0;
        foreach (var handler in handlers)
        {
            try
            {
                handler(msg);
                delivered++;
            }
            catch (Exception e) { OnSubscriberFault(msg.Topic, e); }
        }
        return delivered;
    }

    private void Unsubscribe(string topic, Action<RelayMessage> handler)
    {
        lock (_subscribeGate)
        {
            if (!_subscribers.TryGetValue(topic, out var current)) return;
            // IndexOf finds only the first match, so a handler subscribed twice needs two
            // disposals. For example, removing b from [a, b, c] copies a, then c, into [a, c].
            var index = Array.IndexOf(current, handler);
            if (index < 0) return;
            // When the last handler leaves, the topic key is removed so no empty entries are kept.
            if (current.Length == 1)
            {
                _subscribers.TryRemove(topic, out _);
                return;
            }
            var next = new Action<RelayMessage>[current.Length - 1];
            Array.Copy(current, 0, next, 0, index);
            Array.Copy(current, index + 1, next, index, current.Length - index - 1);
            _subscribers[topic] = next;
        }
    }

    // The first fault and every 256th one after it go to the breadcrumb.
    private void OnSubscriberFault(string topic, Exception ex)
    {
        var text = topic + ": " + ex.GetType().Name + ": " + ex.Message;
        _lastSubscriberFault = text;
        var total = Interlocked.Increment(ref _subscriberFaultCount);
        // total & 255 is zero at 256, 512 and so on, so with 1000 faults the breadcrumb fires at
        // 1, 256, 512 and 768.
        if (total == 1 || (total & 255) == 0)
        {
            // A breadcrumb callback that throws is swallowed so that fault reporting cannot break
            // delivery.
            try { Breadcrumb?.Invoke($"[relay-bus] subscriber threw (swallowed, total faults={total}): {text}"); }
            catch { }
        }
    }

    private sealed class TransportLink : IDisposable
    {
        private RelayBus _bus;
        private IRelayTransport _transport;
        private readonly Action<RelayMessage> _outbound;
        private readonly Action<RelayMessage> _inbound;

        public TransportLink(RelayBus bus, IRelayTransport transport,
                             Action<RelayMessage> outbound, Action<RelayMessage> inbound)
        {
            _bus = bus;
            _transport = transport;
            _outbound = outbound;
            _inbound = inbound;
        }

        public void Dispose()
        {
            // Dispose nulls both references, so any later call returns early and does nothing.
            if (_bus is null) return;
            _bus.MessagePublished -= _outbound;
            _transport.Received -= _inbound;
            _bus = null;
            _transport = null;
        }
    }

    private sealed class Subscription : IDisposable
    {
        private RelayBus _bus;
        private readonly string _topic;
        private readonly Action<RelayMessage> _handler;

        public Subscription(RelayBus bus, string topic, Action<RelayMessage> handler)
        {
            _bus = bus;
            _topic = topic;
            _handler = handler;
        }

        public void Dispose()
        {
            // Interlocked.Exchange lets only the first of several concurrent Dispose calls
            // unsubscribe.
            var bus = Interlocked.Exchange(ref _bus, null);
            bus?.Unsubscribe(_topic, _handler);
        }
    }
}
