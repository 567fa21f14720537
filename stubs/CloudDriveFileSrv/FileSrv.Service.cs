// Part of the stand-in for the cloud-drive server (see Program.cs): the gRPC service's update,
// restart and shutdown RPCs.
using CloudDriveSrv.Protos;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace CloudDriveFileSrv;

/// <summary>
/// This part: the update check (an update service: a plain stand-in; a newer version only where the
/// settings' Update:NewVersion names one), the update itself (progress as UpdateStatus pushes), and
/// restarting (its push streams end and the clients reconnect) or stopping the service.
/// </summary>
public partial class FileSrv
{
    private UpdateResult UpdateInfo(ServerCallContext context) => Config(context).Update();

    public override Task<UpdateResult> HasUpdate(Empty request, ServerCallContext context) =>
        Task.FromResult(UpdateInfo(context));

    public override Task<UpdateResult> CheckUpdate(Empty request, ServerCallContext context)
    {
        var result = UpdateInfo(context);
        log.LogInformation("Update check: {Result}", result.HasUpdate ? "version " + result.NewVersion : "no update");
        return Task.FromResult(result);
    }

    /// <summary>
    /// Reports downloading, ready, updating and success through UpdateStatus pushes, then counts the
    /// version as installed (pushed with the task counts too).
    /// </summary>
    public override Task<Empty> UpdateSystem(Empty request, ServerCallContext context)
    {
        var config = Config(context);
        var counts = Service<TaskCounts>(context);
        var update = UpdateInfo(context);
        if (!update.HasUpdate) throw new RpcException(new Status(StatusCode.FailedPrecondition, "No update available"));
        lock (config.Lock)
        {
            if (config.Updating) throw new RpcException(new Status(StatusCode.FailedPrecondition, "An update is already running"));
            config.Updating = true;
        }
        log.LogInformation("Updating to version {Version}", update.NewVersion);
        _ = Task.Run(async () =>
        {
            void Report(UpdateStatus.Types.UpdatePhase phase, string message, ulong? done = null, ulong? total = null)
            {
                var status = new UpdateStatus { UpdatePhase = phase, ClouddriveVersion = update.NewVersion, Message = message };
                if (done is { } d) status.DownloadedBytes = d;
                if (total is { } t) status.TotalBytes = t;
                push.Send(new CloudDrivePushMessage { MessageType = CloudDrivePushMessage.Types.MessageType.UpdateStatus, UpdateStatus = status });
            }
            const ulong total = 20UL << 20;
            for (ulong step = 0; step <= 10; step++)
            {
                Report(UpdateStatus.Types.UpdatePhase.Downloading, "Downloading", total * step / 10, total);
                await Task.Delay(300);
            }
            Report(UpdateStatus.Types.UpdatePhase.ReadyToUpdate, "Ready to update");
            await Task.Delay(500);
            Report(UpdateStatus.Types.UpdatePhase.Updating, "Updating");
            await Task.Delay(1000);
            lock (config.Lock)
            {
                config.InstalledVersion = update.NewVersion;
                config.Updating = false;
            }
            counts.UpdateChanged();
            Report(UpdateStatus.Types.UpdatePhase.UpdateSuccess, "Updated to " + update.NewVersion);
            log.LogInformation("Updated to version {Version}", update.NewVersion);
        });
        return Task.FromResult(new Empty());
    }

    /// <summary>Ends the push streams; the service itself stays up, so the clients reconnect at once.</summary>
    public override Task<Empty> RestartService(Empty request, ServerCallContext context)
    {
        sessions.Require(context);
        log.LogInformation("Service restart");
        push.CompleteAll();
        return Task.FromResult(new Empty());
    }

    /// <summary>Stops the stand-in shortly after answering.</summary>
    public override Task<Empty> ShutdownService(Empty request, ServerCallContext context)
    {
        sessions.Require(context);
        log.LogInformation("Service shutdown");
        var lifetime = Service<IHostApplicationLifetime>(context);
        _ = Task.Run(async () =>
        {
            await Task.Delay(500);
            lifetime.StopApplication();
        });
        return Task.FromResult(new Empty());
    }
}
