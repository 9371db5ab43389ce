/*
 * Declares a channel contract (output stream, data and diagnostic events, close and abort) and an
 * internal disposable builder reporting creation or failure through callbacks.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using Obtanix.Utility;

namespace Obtanix.Servlink.Serial
{
    public interface IChannel
    {
        event Action<int> DataAvailable;

        event Action<string> DiagnosticEventOccurred;

        Stream Output { get; }

        void Close();

        void AbortPendingIo();
    }

    internal interface IChannelBuilder : IDisposable
    {
        void CreateChannel(Action<IChannel> created, Action<Exception> failed);

        void Abort();

        string ChannelName { get; }
    }
}
