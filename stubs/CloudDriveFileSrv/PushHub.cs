using System.Collections.Concurrent;
using System.Threading.Channels;
using CloudDriveSrv.Protos;

namespace CloudDriveFileSrv;

/// <summary>Fans push messages out to every open PushMessage stream.</summary>
public sealed class PushHub
{
    private readonly ConcurrentDictionary<Channel<CloudDrivePushMessage>, byte> _streams = new();

    public Channel<CloudDrivePushMessage> Open()
    {
        var channel = Channel.CreateUnbounded<CloudDrivePushMessage>();
        _streams[channel] = 0;
        return channel;
    }

    public void Close(Channel<CloudDrivePushMessage> channel) => _streams.TryRemove(channel, out _);

    public void Send(CloudDrivePushMessage message)
    {
        foreach (var channel in _streams.Keys) channel.Writer.TryWrite(message);
    }

    /// <summary>Ends every open stream (a service restart); the clients open new ones.</summary>
    public void CompleteAll()
    {
        foreach (var channel in _streams.Keys) channel.Writer.TryComplete();
    }
}
