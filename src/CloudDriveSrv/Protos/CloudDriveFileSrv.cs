#pragma warning disable 0414, 1591
#region Designer generated code

using grpc = global::Grpc.Core;

namespace CloudDriveSrv.Protos {
    // Summary:
    //     服务接口定义
    public static partial class CloudDriveFileSrv
    {
        public partial class CloudDriveFileSrvClient : grpc::ClientBase<CloudDriveFileSrvClient>
        {
            ///<summary>Get the web server config.</summary>
            [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
            public virtual grpc::AsyncUnaryCall<global::CloudDriveSrv.Protos.WebServerConfig> GetWebServerConfigAsync(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::CallOptions options)
            {
              // AsyncUnaryCall returns at once; awaiting it gives the WebServerConfig, and a
              // non-OK status surfaces as RpcException. The null host argument keeps the channel's
              // own target.
              return CallInvoker.AsyncUnaryCall(__Method_GetWebServerConfig, null, options, request);
            }
            ///<summary>Set the web server config. Must login first to call this method.</summary>
            [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.Empty SetWebServerConfig(global::CloudDriveSrv.Protos.SetWebServerConfigRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
            {
              // A null deadline means no deadline, and the default token never cancels.
              return SetWebServerConfig(request, new grpc::CallOptions(headers, deadline, cancellationToken));
            }
            ///<summary>Set the web server config. Must login first to call this method.</summary>
            [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.Empty SetWebServerConfig(global::CloudDriveSrv.Protos.SetWebServerConfigRequest request, grpc::CallOptions options)
            {
              // BlockingUnaryCall holds the calling thread until the server replies, and throws
              // RpcException on a non-OK status.
              return CallInvoker.BlockingUnaryCall(__Method_SetWebServerConfig, null, options, request);
            }
            ///<summary>Set the web server config. Must login first to call this method.</summary>
            [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
            public virtual grpc::AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> SetWebServerConfigAsync(global::CloudDriveSrv.Protos.SetWebServerConfigRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
            {
              // Packs headers, deadline and token the same way as the blocking overload, but
              // returns without waiting; the caller awaits the returned AsyncUnaryCall.
              return SetWebServerConfigAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
            }
            ///<summary>Set the web server config. Must login first to call this method.</summary>
            [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
            public virtual grpc::AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> SetWebServerConfigAsync(global::CloudDriveSrv.Protos.SetWebServerConfigRequest request, grpc::CallOptions options)
            {
              return CallInvoker.AsyncUnaryCall(__Method_SetWebServerConfig, null, options, request);
            }
            ///<summary>generate the https cert file from request infomation.</summary>
            [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.Empty GenerateSelfSignedCert(global::CloudDriveSrv.Protos.GenerateSelfSignedCertRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
            {
              // The reply is Empty, so success is known only by the call returning without an
              // exception.
              return GenerateSelfSignedCert(request, new grpc::CallOptions(headers, deadline, cancellationToken));
            }
            ///<summary>generate the https cert file from request infomation.</summary>
            [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.Empty GenerateSelfSignedCert(global::CloudDriveSrv.Protos.GenerateSelfSignedCertRequest request, grpc::CallOptions options)
            {
              // Blocks the calling thread in the same way as SetWebServerConfig; every certificate
              // detail travels in the request message.
              return CallInvoker.BlockingUnaryCall(__Method_GenerateSelfSignedCert, null, options, request);
            }
            ///<summary>generate the https cert file from request infomation.</summary>
            [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
            public virtual grpc::AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> GenerateSelfSignedCertAsync(global::CloudDriveSrv.Protos.GenerateSelfSignedCertRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
            {
              return GenerateSelfSignedCertAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
            }
            ///<summary>generate the https cert file from request infomation.</summary>
            [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
            public virtual grpc::AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> GenerateSelfSignedCertAsync(global::CloudDriveSrv.Protos.GenerateSelfSignedCertRequest request, grpc::CallOptions options)
            {
              return CallInvoker.AsyncUnaryCall(__Method_GenerateSelfSignedCert, null, options, request);
            }
            /// <summary>
            /// ClientBase calls this to build a copy with a changed configuration, for example
            /// after WithHost, so it must return this same client type.
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
            protected override CloudDriveFileSrvClient NewInstance(grpc::ClientBase.ClientBaseConfiguration configuration)
            {
              return new CloudDriveFileSrvClient(configuration);
            }
        }
    }
}

#endregion
