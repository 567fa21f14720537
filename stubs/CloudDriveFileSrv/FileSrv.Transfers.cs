// Part of the stand-in for the cloud-drive server (see Program.cs): the gRPC service's upload,
// download-list and open-file RPCs.
using CloudDriveSrv.Protos;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace CloudDriveFileSrv;

/// <summary>This part: browser uploads (the pull protocol and the upload list), the download list, open files.</summary>
public partial class FileSrv
{
    private static Uploads UploadsOf(ServerCallContext context) => context.GetHttpContext().RequestServices.GetRequiredService<Uploads>();

    private static Downloads DownloadsOf(ServerCallContext context) => context.GetHttpContext().RequestServices.GetRequiredService<Downloads>();

    public override Task<RemoteUploadStarted> StartRemoteUpload(StartRemoteUploadRequest request, ServerCallContext context)
    {
        var user = sessions.Require(context).User;
        return Task.FromResult(new RemoteUploadStarted { UploadId = UploadsOf(context).Start(user, request) });
    }

    public override Task RemoteUploadChannel(RemoteUploadChannelRequest request, IServerStreamWriter<RemoteUploadChannelReply> responseStream, ServerCallContext context)
    {
        var user = sessions.Require(context).User;
        return UploadsOf(context).Channel(user, responseStream, context.CancellationToken);
    }

    public override Task<RemoteReadDataReply> RemoteReadData(RemoteReadDataUpload request, ServerCallContext context)
    {
        sessions.Require(context);
        return Task.FromResult(new RemoteReadDataReply { BytesReceived = UploadsOf(context).Data(request) });
    }

    public override Task<RemoteHashProgressReply> RemoteHashProgress(RemoteHashProgressUpload request, ServerCallContext context)
    {
        sessions.Require(context);
        UploadsOf(context).HashProgress(request);
        return Task.FromResult(new RemoteHashProgressReply());
    }

    public override Task<Empty> RemoteUploadControl(RemoteUploadControlRequest request, ServerCallContext context)
    {
        sessions.Require(context);
        var uploads = UploadsOf(context);
        string[] ids = [request.UploadId];
        switch (request.ControlCase)
        {
            case RemoteUploadControlRequest.ControlOneofCase.Cancel: uploads.Cancel(ids); break;
            case RemoteUploadControlRequest.ControlOneofCase.Pause: uploads.Pause(ids); break;
            case RemoteUploadControlRequest.ControlOneofCase.Resume: uploads.Resume(ids); break;
            default: throw Invalid("No control given");
        }
        return Task.FromResult(new Empty());
    }

    public override Task<GetUploadFileListResult> GetUploadFileList(GetUploadFileListRequest request, ServerCallContext context)
    {
        sessions.Require(context);
        return Task.FromResult(UploadsOf(context).List(request));
    }

    private Task<Empty> OnUploads(ServerCallContext context, Action<Uploads> action)
    {
        sessions.Require(context);
        action(UploadsOf(context));
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> CancelAllUploadFiles(Empty request, ServerCallContext context) => OnUploads(context, u => u.Cancel(null));

    public override Task<Empty> PauseAllUploadFiles(Empty request, ServerCallContext context) => OnUploads(context, u => u.Pause(null));

    public override Task<Empty> ResumeAllUploadFiles(Empty request, ServerCallContext context) => OnUploads(context, u => u.Resume(null));

    public override Task<Empty> CancelUploadFiles(MultpleUploadFileKeyRequest request, ServerCallContext context) => OnUploads(context, u => u.Cancel(request.Keys));

    public override Task<Empty> PauseUploadFiles(MultpleUploadFileKeyRequest request, ServerCallContext context) => OnUploads(context, u => u.Pause(request.Keys));

    public override Task<Empty> ResumeUploadFiles(MultpleUploadFileKeyRequest request, ServerCallContext context) => OnUploads(context, u => u.Resume(request.Keys));

    /// <summary>The files being streamed by /static right now.</summary>
    public override Task<GetDownloadFileListResult> GetDownloadFileList(Empty request, ServerCallContext context)
    {
        sessions.Require(context);
        var result = new GetDownloadFileListResult();
        result.DownloadFiles.AddRange(DownloadsOf(context).All());
        return Task.FromResult(result);
    }

    public override Task<OpenFileHandleList> GetOpenFileHandles(Empty request, ServerCallContext context)
    {
        sessions.Require(context);
        var result = new OpenFileHandleList();
        result.OpenFileHandles.AddRange(OpenFiles.All);
        return Task.FromResult(result);
    }
}
