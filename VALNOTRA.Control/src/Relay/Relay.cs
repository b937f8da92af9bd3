/*
 * Declares a relay contract: a service acting as host or client that publishes messages by topic,
 * lets handlers subscribe, and can wait for peers.
 */
using System;

namespace VALNOTRA.Control.Relay
{
    public enum RelayRole
    {
        Host,
        Client
    }

    public interface IRelayService : IDisposable
    {
        RelayRole Role { get; }
        bool IsHost { get; }
        bool IsStarted { get; }
        void Start();
        int Publish(string topic, string payload);
        IDisposable Subscribe(string topic, Action<string, string> handler);
        bool WaitForClients(int count, TimeSpan timeout);
        bool WaitForConnected(TimeSpan timeout);
    }
}
