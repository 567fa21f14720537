// Part of the stand-in for the cloud-drive server (see Program.cs): the hub that fans push messages
// out to the app's push streams.
using System.Collections.Concurrent;
using System.Threading.Channels;
using CloudDriveSrv.Protos;

namespace CloudDriveFileSrv;

/// <summary>Fans push messages out to every open PushMessage stream; each stream belongs to one session.</summary>
public sealed class PushHub
{
    private readonly ConcurrentDictionary<Channel<CloudDrivePushMessage>, string> _streams = new();

    public Channel<CloudDrivePushMessage> Open(string session)
    {
        var channel = Channel.CreateUnbounded<CloudDrivePushMessage>();
        _streams[channel] = session;
        return channel;
    }

    public void Close(Channel<CloudDrivePushMessage> channel) => _streams.TryRemove(channel, out _);

    public void Send(CloudDrivePushMessage message)
    {
        foreach (var channel in _streams.Keys) channel.Writer.TryWrite(message);
    }

    /// <summary>Sends ForceExit to the streams of an ended session and ends them.</summary>
    public void ForceExit(string session)
    {
        foreach (var (channel, owner) in _streams)
        {
            if (owner != session) continue;
            channel.Writer.TryWrite(new CloudDrivePushMessage { MessageType = CloudDrivePushMessage.Types.MessageType.ForceExit });
            channel.Writer.TryComplete();
        }
    }

    /// <summary>Ends every open stream (a service restart); the clients open new ones.</summary>
    public void CompleteAll()
    {
        foreach (var channel in _streams.Keys) channel.Writer.TryComplete();
    }
}
