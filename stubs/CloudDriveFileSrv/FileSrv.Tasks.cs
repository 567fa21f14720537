// Part of the stand-in for the cloud-drive server (see Program.cs): the gRPC service's copy-task
// and merge-task RPCs.
using CloudDriveSrv.Protos;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace CloudDriveFileSrv;

/// <summary>This part: the copy tasks and the merge tasks.</summary>
public partial class FileSrv
{
    private Task<T> OnCopyTasks<T>(ServerCallContext context, Action<CopyTasks> action, T result)
    {
        sessions.Require(context);
        action(CopyTasksOf(context));
        return Task.FromResult(result);
    }

    public override Task<GetCopyTaskResult> GetCopyTasks(Empty request, ServerCallContext context)
    {
        sessions.Require(context);
        var result = new GetCopyTaskResult();
        result.CopyTasks.AddRange(CopyTasksOf(context).All());
        return Task.FromResult(result);
    }

    public override Task<Empty> CancelCopyTask(CopyTaskRequest request, ServerCallContext context) =>
        OnCopyTasks(context, t => t.Cancel(request.SourcePath, request.DestPath), new Empty());

    public override Task<Empty> PauseCopyTask(PauseCopyTaskRequest request, ServerCallContext context) =>
        OnCopyTasks(context, t => t.Pause(request.SourcePath, request.DestPath, request.Pause), new Empty());

    public override Task<BatchOperationResult> RemoveAllCopyTasks(Empty request, ServerCallContext context) =>
        OnCopyTasks(context, t => t.Remove(null), new BatchOperationResult());

    public override Task<BatchOperationResult> RemoveCopyTasks(CopyTaskBatchRequest request, ServerCallContext context) =>
        OnCopyTasks(context, t => t.Remove(request.TaskKeys), new BatchOperationResult());

    public override Task<BatchOperationResult> PauseAllCopyTasks(PauseAllCopyTasksRequest request, ServerCallContext context) =>
        OnCopyTasks(context, t => t.Pause(null, request.Pause), new BatchOperationResult());

    public override Task<BatchOperationResult> PauseCopyTasks(PauseCopyTasksRequest request, ServerCallContext context) =>
        OnCopyTasks(context, t => t.Pause(request.TaskKeys, request.Pause), new BatchOperationResult());

    public override Task<BatchOperationResult> ResumeAllCopyTasks(Empty request, ServerCallContext context) =>
        OnCopyTasks(context, t => t.Pause(null, false), new BatchOperationResult());

    public override Task<BatchOperationResult> ResumeCopyTasks(CopyTaskBatchRequest request, ServerCallContext context) =>
        OnCopyTasks(context, t => t.Pause(request.TaskKeys, false), new BatchOperationResult());

    public override Task<Empty> CancelMergeTask(CancelMergeTaskRequest request, ServerCallContext context) =>
        OnCopyTasks(context, t => t.CancelMerge(request.SourcePath, request.DestPath), new Empty());
}
