using CloudDriveSrv.Protos;
using Grpc.Core;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CloudDriveModern.Services
{
    public partial class PushMessageService
    {
        /// <summary>
        /// The push loop: waits until a user is signed in, reads the PushMessage stream and hands
        /// each message to HandlePushMessage, and reconnects after the stream ends or fails, until
        /// the token is cancelled.
        /// </summary>
        private async Task HandlePushMessagesAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested && !_disposed)
            {
                try
                {
                    if (!await SetAuthenticationTokenAsync())
                    {
                        await Task.Delay(2000, cancellationToken);
                        continue;
                    }

                    using var call = _cloudDriveService!.GetPushMessageStream(cancellationToken);
                    await call.ResponseHeadersAsync;
                    _connectionRetryCount = 0;
                    UpdateServerHealth(true, "Connected");

                    await foreach (var message in call.ResponseStream.ReadAllAsync(cancellationToken))
                    {
                        await HandlePushMessage(message);
                    }

                    // The server closed the stream: reconnect after a short pause.
                    UpdateServerHealth(false, "Reconnecting...");
                    await Task.Delay(1000, cancellationToken);
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _connectionRetryCount++;
                    Console.WriteLine($"[DEBUG] PushMessageService: Push stream failed (attempt {_connectionRetryCount}): {ex.Message}");
                    UpdateServerHealth(false, _connectionRetryCount < MAX_RETRIES_BEFORE_STATUS_UPDATE
                        ? "Reconnecting..."
                        : GetFriendlyErrorMessage(ex));

                    try
                    {
                        // 2 s, 4 s, … up to 30 s between attempts.
                        await Task.Delay(Math.Min(30, 2 * _connectionRetryCount) * 1000, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
        }
    }
}
