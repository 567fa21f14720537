/*
 * Shows a QR-code sign-in panel, either inline or as a modal overlay, and drives it from a stream
 * of scan messages returned by CloudDriveService for the chosen cloud type. OnParametersSetAsync
 * starts the login when the component becomes visible. StartQRCodeLogin then picks a per-cloud
 * stream handler, and every incoming message goes through HandleQRCodeMessage. That method updates
 * the shared state fields (image URL or raw content, status text, loading and error flags) that
 * BuildRenderTree reads. One CancellationTokenSource ties the stream's lifetime to CloseModal and
 * Dispose, which cancel it.
 */
#pragma warning disable 1591

namespace CloudDriveModern.Shared
{
    #line hidden
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.JSInterop;
#nullable restore
#line 1 "E:\Downloads\CloudDriveUI-v2.2.7\CloudDriveUI-v2.2.7_src\CloudDriveUI\CloudDriveModern\Shared\QRCodeLogin.razor"
using Microsoft.Extensions.Localization;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "E:\Downloads\CloudDriveUI-v2.2.7\CloudDriveUI-v2.2.7_src\CloudDriveUI\CloudDriveModern\Shared\QRCodeLogin.razor"
using CloudDriveModern.Services;

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "E:\Downloads\CloudDriveUI-v2.2.7\CloudDriveUI-v2.2.7_src\CloudDriveUI\CloudDriveModern\Shared\QRCodeLogin.razor"
using CloudDriveSrv.Protos;

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "E:\Downloads\CloudDriveUI-v2.2.7\CloudDriveUI-v2.2.7_src\CloudDriveUI\CloudDriveModern\Shared\QRCodeLogin.razor"
using CloudDriveModern.Resources;

#line default
#line hidden
#nullable disable
    public partial class QRCodeLogin : ComponentBase, IDisposable
    {
        #pragma warning disable 1998
        /// <summary>
        /// Renders either the inline layout or the overlay layout from the same state fields. Each
        /// call site has its own fixed sequence number, and the two layouts use separate ranges
        /// (0–46 and 47–113) so the renderer can diff them.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // When IsVisible is false nothing is rendered, but an already running stream is only
            // stopped by CloseModal or Dispose, not by hiding.
            if (IsVisible)
            {
                // The inline layout has no close button, backdrop or footer, so the parent can
                // only end it through OnClose after success or by disposing the component.
                if (IsEmbedded)
                {
                    __builder.OpenElement(0, "div");
                    __builder.AddAttribute(1, "class", "qrcode-embedded-container");
                    __builder.AddAttribute(2, "b-tux9e69tb5");
                    __builder.OpenElement(3, "div");
                    __builder.AddAttribute(4, "class", "qrcode-embedded-header");
                    __builder.AddAttribute(5, "b-tux9e69tb5");
                    __builder.OpenElement(6, "h4");
                    __builder.AddAttribute(7, "b-tux9e69tb5");
                    __builder.AddContent(8, Title);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(9, "\n            \n            ");
                    __builder.OpenElement(10, "div");
                    __builder.AddAttribute(11, "class", "qrcode-content");
                    __builder.AddAttribute(12, "b-tux9e69tb5");
                    // isLoading stays true from StartQRCodeLogin until the first ShowImage,
                    // ShowImageContent or Error message, or a thrown exception, clears it.
                    if (isLoading)
                    {
                        __builder.OpenElement(13, "div");
                        __builder.AddAttribute(14, "class", "qrcode-loading");
                        __builder.AddAttribute(15, "b-tux9e69tb5");
                        __builder.AddMarkupContent(16, "<div class=\"loading-spinner\" b-tux9e69tb5></div>\n                        ");
                        __builder.OpenElement(17, "p");
                        __builder.AddAttribute(18, "b-tux9e69tb5");
                        __builder.AddContent(19, Localizer["InitializingQRCode"]);
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    else
                    {
                        // A server-supplied image URL takes priority; otherwise an empty
                        // placeholder div is rendered for script code to draw the QR code into
                        // from qrCodeContent.
                        if (!string.IsNullOrEmpty(qrCodeImageUrl))
                        {
                            __builder.OpenElement(20, "div");
                            __builder.AddAttribute(21, "class", "qrcode-image-container");
                            __builder.AddAttribute(22, "b-tux9e69tb5");
                            __builder.OpenElement(23, "img");
                            __builder.AddAttribute(24, "src", qrCodeImageUrl);
                            __builder.AddAttribute(25, "alt", "QR Code");
                            __builder.AddAttribute(26, "class", "qrcode-image");
                            __builder.AddAttribute(27, "b-tux9e69tb5");
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                        else if (!string.IsNullOrEmpty(qrCodeContent))
                        {
                            __builder.OpenElement(28, "div");
                            __builder.AddAttribute(29, "class", "qrcode-image-container");
                            __builder.AddAttribute(30, "b-tux9e69tb5");
                            __builder.OpenElement(31, "div");
                            // The id must match the one HandleQRCodeMessage passes to
                            // generateQRCode, so the script can find this element.
                            __builder.AddAttribute(32, "id", qrCodeElementId);
                            __builder.AddAttribute(33, "class", "qrcode-generated");
                            __builder.AddAttribute(34, "b-tux9e69tb5");
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                        __builder.OpenElement(35, "div");
                        // With no error the class is "qrcode-status " with a trailing space; with
                        // an error it becomes "qrcode-status error".
                        __builder.AddAttribute(36, "class", "qrcode-status " + (hasError ? "error" : ""));
                        __builder.AddAttribute(37, "b-tux9e69tb5");
                        if (hasError)
                        {
                            __builder.AddMarkupContent(38, "<i class=\"fas fa-exclamation-triangle\" b-tux9e69tb5></i>");
                        }
                        else
                        {
                            __builder.AddMarkupContent(39, "<i class=\"fas fa-info-circle\" b-tux9e69tb5></i>");
                        }
                        __builder.OpenElement(40, "span");
                        __builder.AddAttribute(41, "b-tux9e69tb5");
                        __builder.AddContent(42, statusMessage);
                        __builder.CloseElement();
                        __builder.CloseElement();
                        // The instructions box is omitted entirely when the Instructions parameter
                        // was empty or null.
                        if (!string.IsNullOrEmpty(instructions))
                        {
                            __builder.OpenElement(43, "div");
                            __builder.AddAttribute(44, "class", "qrcode-instructions");
                            __builder.AddAttribute(45, "b-tux9e69tb5");
                            __builder.AddContent(46, instructions);
                            __builder.CloseElement();
                        }
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(47, "div");
                    __builder.AddAttribute(48, "class", "qrcode-login-overlay");
                    // Clicking the dimmed backdrop cancels the login through the same path as the
                    // close and Cancel buttons.
                    __builder.AddAttribute(49, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseModal));
                    __builder.AddAttribute(50, "b-tux9e69tb5");
                    __builder.OpenElement(51, "div");
                    __builder.AddAttribute(52, "class", "qrcode-login-container");
                    // Click propagation is stopped here, so clicks inside the dialog do not reach
                    // the backdrop handler and close it.
                    __builder.AddEventStopPropagationAttribute(53, "onclick", true);
                    __builder.AddAttribute(54, "b-tux9e69tb5");
                    __builder.OpenElement(55, "div");
                    __builder.AddAttribute(56, "class", "qrcode-header");
                    __builder.AddAttribute(57, "b-tux9e69tb5");
                    __builder.OpenElement(58, "h4");
                    __builder.AddAttribute(59, "b-tux9e69tb5");
                    __builder.AddContent(60, Title);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(61, "\n                    ");
                    __builder.OpenElement(62, "button");
                    __builder.AddAttribute(63, "class", "qrcode-close-btn");
                    __builder.AddAttribute(64, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseModal));
                    __builder.AddAttribute(65, "b-tux9e69tb5");
                    __builder.AddMarkupContent(66, "<i class=\"fas fa-times\" b-tux9e69tb5></i>");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(67, "\n                \n                ");
                    __builder.OpenElement(68, "div");
                    __builder.AddAttribute(69, "class", "qrcode-content");
                    __builder.AddAttribute(70, "b-tux9e69tb5");
                    if (isLoading)
                    {
                        __builder.OpenElement(71, "div");
                        __builder.AddAttribute(72, "class", "qrcode-loading");
                        __builder.AddAttribute(73, "b-tux9e69tb5");
                        __builder.AddMarkupContent(74, "<div class=\"loading-spinner\" b-tux9e69tb5></div>\n                            ");
                        __builder.OpenElement(75, "p");
                        __builder.AddAttribute(76, "b-tux9e69tb5");
                        __builder.AddContent(77, Localizer["InitializingQRCode"]);
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    else
                    {
                        // Same content logic as the inline layout, repeated with the overlay's own
                        // sequence numbers.
                        if (!string.IsNullOrEmpty(qrCodeImageUrl))
                        {
                            __builder.OpenElement(78, "div");
                            __builder.AddAttribute(79, "class", "qrcode-image-container");
                            __builder.AddAttribute(80, "b-tux9e69tb5");
                            __builder.OpenElement(81, "img");
                            __builder.AddAttribute(82, "src", qrCodeImageUrl);
                            __builder.AddAttribute(83, "alt", "QR Code");
                            __builder.AddAttribute(84, "class", "qrcode-image");
                            __builder.AddAttribute(85, "b-tux9e69tb5");
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                        else if (!string.IsNullOrEmpty(qrCodeContent))
                        {
                            __builder.OpenElement(86, "div");
                            __builder.AddAttribute(87, "class", "qrcode-image-container");
                            __builder.AddAttribute(88, "b-tux9e69tb5");
                            __builder.OpenElement(89, "div");
                            __builder.AddAttribute(90, "id", qrCodeElementId);
                            __builder.AddAttribute(91, "class", "qrcode-generated");
                            __builder.AddAttribute(92, "b-tux9e69tb5");
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                        __builder.OpenElement(93, "div");
                        __builder.AddAttribute(94, "class", "qrcode-status " + (hasError ? "error" : ""));
                        __builder.AddAttribute(95, "b-tux9e69tb5");
                        if (hasError)
                        {
                            __builder.AddMarkupContent(96, "<i class=\"fas fa-exclamation-triangle\" b-tux9e69tb5></i>");
                        }
                        else
                        {
                            __builder.AddMarkupContent(97, "<i class=\"fas fa-info-circle\" b-tux9e69tb5></i>");
                        }
                        __builder.OpenElement(98, "span");
                        __builder.AddAttribute(99, "b-tux9e69tb5");
                        __builder.AddContent(100, statusMessage);
                        __builder.CloseElement();
                        __builder.CloseElement();
                        if (!string.IsNullOrEmpty(instructions))
                        {
                            __builder.OpenElement(101, "div");
                            __builder.AddAttribute(102, "class", "qrcode-instructions");
                            __builder.AddAttribute(103, "b-tux9e69tb5");
                            __builder.AddContent(104, instructions);
                            __builder.CloseElement();
                        }
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(105, "\n                \n                ");
                    __builder.OpenElement(106, "div");
                    __builder.AddAttribute(107, "class", "qrcode-footer");
                    __builder.AddAttribute(108, "b-tux9e69tb5");
                    __builder.OpenElement(109, "button");
                    __builder.AddAttribute(110, "class", "btn btn-outline");
                    // All three close controls (backdrop, header X, this button) call CloseModal,
                    // which cancels the stream and resets state before raising OnClose.
                    __builder.AddAttribute(111, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseModal));
                    __builder.AddAttribute(112, "b-tux9e69tb5");
                    __builder.AddContent(113, Localizer["Cancel"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
        }
        #pragma warning restore 1998
#nullable restore
#line 411 "E:\Downloads\CloudDriveUI-v2.2.7\CloudDriveUI-v2.2.7_src\CloudDriveUI\CloudDriveModern\Shared\QRCodeLogin.razor"
       
    [Inject]
    private IJSRuntime JSRuntime { get; set; } = default!;

    [Inject]
    private IStringLocalizer<SharedResources> Localizer { get; set; } = default!;

    [Inject]
    private CloudDriveService CloudDriveService { get; set; } = default!;
    
    [Parameter]
    public string Title { get; set; } = "";
    [Parameter]
    public string Instructions { get; set; } = "";

    [Parameter]
    public bool IsVisible { get; set; }

    [Parameter]
    public bool IsEmbedded { get; set; }

    [Parameter]
    public EventCallback OnClose { get; set; }

    [Parameter]
    public EventCallback OnSuccess { get; set; }

    [Parameter]
    public string CloudType { get; set; } = "";

    [Parameter]
    public Dictionary<string, object>? Parameters { get; set; }

    // QR code login state
    private string statusMessage = "";
    private string errorMessage = "";
    private string qrCodeImageUrl = "";
    private string qrCodeContent = "";
    /// <summary>
    /// Generated once per component instance as 32 hex digits without hyphens, so several instances
    /// on one page get distinct target elements.
    /// </summary>
    private string qrCodeElementId = Guid.NewGuid().ToString("N");
    private bool isLoading = false;
    private bool hasError = false;
    /// <summary>
    /// Shared by the per-cloud handlers for their token, and cancelled by StartQRCodeLogin,
    /// CloseModal and Dispose.
    /// </summary>
    private CancellationTokenSource? streamCancellationTokenSource;
    private string instructions = "";

    /// <summary>
    /// Runs on every parameter update. Because StartQRCodeLogin is awaited, this call does not
    /// complete until the stream ends, is cancelled or fails.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Copied before the login starts: StartQRCodeLogin awaits the whole scan stream, and the
        // instructions are shown while it runs.
        instructions = Instructions;
        // A login starts only when the component is visible, none is loading, and statusMessage is
        // empty. CloseModal empties it, so reopening after a close starts a fresh login, while
        // re-renders during a running login do not start a second one.
        if (IsVisible && !isLoading && string.IsNullOrEmpty(statusMessage))
        {
            await StartQRCodeLogin();
        }
    }

    /// <summary>
    /// Resets the display to the loading state, replaces the cancellation source, and then awaits
    /// the whole message stream.
    /// </summary>
    private async Task StartQRCodeLogin()
    {
        isLoading = true;
        hasError = false;
        statusMessage = Localizer["InitializingQRCode"];
        qrCodeImageUrl = "";
        qrCodeContent = "";
        // Rendered before the first await so the spinner appears while the stream is being opened.
        StateHasChanged();

        // HandleQRCodeStream catches its own exceptions, so this catch mainly covers failures from
        // cancelling the previous source.
        try
        {
            // Cancel any existing stream
            streamCancellationTokenSource?.Cancel();
            // A new source is needed because a cancelled one cannot be reset. The handlers read
            // this field, so it must be assigned before HandleQRCodeStream runs.
            streamCancellationTokenSource = new CancellationTokenSource();

            await HandleQRCodeStream();
        }
        catch (Exception ex)
        {
            hasError = true;
            statusMessage = ex.Message;
            isLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Dispatches on CloudType to the matching stream handler. Cancellation ends quietly, while any
    /// other exception becomes an error status.
    /// </summary>
    private async Task HandleQRCodeStream()
    {
        try
        {
            // Matching ignores case, for example "AliyunDriveOpen" and "aliyundriveopen" both
            // match. A null CloudType gives null and falls to the default case, so the error
            // message shows an empty type.
            switch (CloudType?.ToLower())
            {
                case "aliyundriveopen":
                    await HandleAliyunDriveOpenQRCode();
                    break;
                case "cloud115open":
                    await Handle115OpenQRCode();
                    break;
                case "189" or "tianyi":
                    await Handle189QRCode();
                    break;
                default:
                    throw new NotSupportedException($"QR Code login not supported for cloud type: {CloudType}");
            }
        }
        catch (OperationCanceledException)
        {
            // User cancelled - normal behavior
        }
        catch (Exception ex)
        {
            // Reached for the NotSupportedException from the default case and for stream or
            // message-handling failures. OperationCanceledException from CloseModal or Dispose is
            // caught separately above and leaves the state untouched.
            hasError = true;
            statusMessage = ex.Message;
            isLoading = false;
            StateHasChanged();
        }
    }

    private async Task HandleAliyunDriveOpenQRCode()
    {
        var request = new LoginAliyundriveQRCodeRequest { UseOpenAPI = true };
        
        // The token is passed both to the service call and through WithCancellation, so
        // cancellation applies to the call and to each awaited step of the enumeration.
        await foreach (var message in CloudDriveService.APILoginAliyunDriveQRCodeAsync(request, streamCancellationTokenSource!.Token)
            .WithCancellation(streamCancellationTokenSource.Token))
        {
            await HandleQRCodeMessage(message);
        }
    }

    private async Task Handle115OpenQRCode()
    {
        await foreach (var message in CloudDriveService.APILogin115OpenQRCodeAsync(streamCancellationTokenSource!.Token)
            .WithCancellation(streamCancellationTokenSource.Token))
        {
            await HandleQRCodeMessage(message);
        }
    }

    private async Task Handle189QRCode()
    {
        await foreach (var message in CloudDriveService.APILogin189QRCodeAsync(streamCancellationTokenSource!.Token)
            .WithCancellation(streamCancellationTokenSource.Token))
        {
            await HandleQRCodeMessage(message);
        }
    }

    /// <summary>
    /// Applies one scan message to the state fields and re-renders. Running through InvokeAsync
    /// puts the updates on the component's dispatcher, since stream messages may arrive off it.
    /// </summary>
    private async Task HandleQRCodeMessage(QRCodeScanMessage message)
    {
        await InvokeAsync(async () =>
        {
            switch (message.MessageType)
            {
                case QRCodeScanMessageType.ShowImage:
                    isLoading = false;
                    qrCodeImageUrl = message.Message;
                    qrCodeContent = "";
                    statusMessage = Localizer["ScanQRCodeWithApp"];
                    hasError = false;
                    break;
                    
                case QRCodeScanMessageType.ShowImageContent:
                    // Clear any previous error state immediately when new QR code is attempted
                    isLoading = false;
                    // qrCodeImageUrl is cleared so the render picks the placeholder-div branch
                    // instead of an image.
                    qrCodeContent = message.Message;
                    qrCodeImageUrl = "";
                    statusMessage = Localizer["ScanQRCodeWithApp"];
                    hasError = false;
                    // Re-rendering before the script calls lets the placeholder div with
                    // qrCodeElementId be created in the page first.
                    StateHasChanged();
                    
                    // Check if QR code library is available before generating
                    try
                    {
                        // If the script reports the library as not ready, there is one extra 500
                        // ms wait and no second check; a failed check is only logged.
                        var libraryAvailable = await JSRuntime.InvokeAsync<bool>("checkQRCodeLibrary");
                        if (!libraryAvailable)
                        {
                            // Wait a bit for the library to load
                            await Task.Delay(500);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[DEBUG] Failed to check QR code library: {ex.Message}");
                    }
                    
                    // Ensure DOM element exists before calling QR code generation
                    await Task.Delay(200);
                    
                    // Generate QR code with retry logic
                    const int maxRetries = 5;
                    // Up to five attempts with 100 ms between failures. For example, if attempts 1
                    // and 2 throw and attempt 3 succeeds, 200 ms of retry delay is added. If all
                    // five throw, there are four waits (400 ms) and then the error flag is set.
                    for (int retry = 0; retry < maxRetries; retry++)
                    {
                        try
                        {
                            await JSRuntime.InvokeVoidAsync("generateQRCode", qrCodeElementId, message.Message);
                            break; // Success, exit retry loop
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[DEBUG] QR code generation attempt {retry + 1} failed: {ex.Message}");
                            if (retry < maxRetries - 1)
                            {
                                await Task.Delay(100); // Wait between retries
                            }
                            else
                            {
                                // Final failure
                                hasError = true;
                                errorMessage = "Failed to generate QR code: " + ex.Message;
                                StateHasChanged();
                            }
                        }
                    }
                    break;
                    
                // Progress text from the service replaces the status line and clears any error
                // state.
                case QRCodeScanMessageType.ChangeStatus:
                    statusMessage = message.Message;
                    hasError = false;
                    break;
                    
                // Close means the login succeeded. The success text is shown for one second before
                // the parent is told through OnSuccess.
                case QRCodeScanMessageType.Close:
                    statusMessage = Localizer["LoginSuccessful"];
                    hasError = false;
                    await Task.Delay(1000); // Show success message briefly
                    await OnSuccess.InvokeAsync();
                    // CloseModal cancels the stream this message came from, so the enumeration in
                    // the handler then ends with OperationCanceledException, which
                    // HandleQRCodeStream ignores.
                    await CloseModal();
                    break;
                    
                // Service-reported errors stop the spinner but keep the stream running, so later
                // messages can still replace the error.
                case QRCodeScanMessageType.Error:
                    statusMessage = message.Message;
                    hasError = true;
                    isLoading = false;
                    break;
            }
            
            // One final render per message, covering cases such as ChangeStatus that do not render
            // on their own.
            StateHasChanged();
        });
    }

    /// <summary>
    /// Cancels the stream first so no further messages update state. It then clears statusMessage,
    /// which lets the next OnParametersSetAsync start a new login, and finally notifies the parent.
    /// </summary>
    private async Task CloseModal()
    {
        streamCancellationTokenSource?.Cancel();
        
        // Reset state
        qrCodeImageUrl = "";
        qrCodeContent = "";
        statusMessage = "";
        hasError = false;
        isLoading = false;
        
        await OnClose.InvokeAsync();
    }

    /// <summary>
    /// Cancels before disposing so that an active stream stops when the component is removed from
    /// the page.
    /// </summary>
    public void Dispose()
    {
        streamCancellationTokenSource?.Cancel();
        streamCancellationTokenSource?.Dispose();
    }
#line default
#line hidden
#nullable disable
    }
}
#pragma warning restore 1591
