/*
 * Renders the /logs page: a header with a localized title and description, then a LogViewer child
 * whose instance is captured so the page can ask it to refresh. On initialization the page reports
 * the "logs" view to ViewService. Refreshes run after the first render and on later parameter
 * updates, once the child reference exists.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using CloudDriveModern.Services;
using CloudDriveSrv.Protos;
using Microsoft.Extensions.Localization;
using CloudDriveModern.Resources;

namespace CloudDriveModern.Pages
{
    [Route("/logs")]
    public class Logs : ComponentBase
    {
        [Inject]
        private LogViewerService LogService { get; set; } = null!;

        [Inject]
        private ViewService ViewService { get; set; } = null!;

        [Inject]
        private IStringLocalizer<SharedResources> Localizer { get; set; } = null!;

        /// <summary>
        /// Stays null until the first render has built the LogViewer, so the null checks skip any
        /// refresh requested before then.
        /// </summary>
        private Components.LogViewer? logViewerRef;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals so the renderer's diffing can match elements
            // between renders, and each OpenElement needs a matching CloseElement.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "logs-page");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "page-header");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "page-header-left");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "desktop-title");

            builder.OpenElement(8, "h1");
            builder.AddMarkupContent(9, "<i class=\"fas fa-file-alt\" aria-hidden=\"true\"></i> ");
            // If the key has no resource entry, the localizer returns the key name itself as the
            // value.
            builder.AddContent(10, Localizer["SystemLogs"].Value);
            builder.CloseElement();

            builder.OpenElement(11, "p");
            builder.AddAttribute(12, "class", "page-description");
            builder.AddContent(13, Localizer["SystemLogsDescription"].Value);
            builder.CloseElement();

            // Closes desktop-title, page-header-left and page-header, in that order.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "page-content");
            builder.OpenComponent<Components.LogViewer>(16);
            builder.AddAttribute(17, "OnLogReceived", EventCallback.Factory.Create<LogMessage>(this, OnLogReceived));
            // Stores the child instance once rendering creates it.
            builder.AddComponentReferenceCapture(18, value => logViewerRef = (Components.LogViewer)value);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            ViewService.NavigateToView("logs");
            await base.OnInitializedAsync();
        }

        protected override Task OnAfterRenderAsync(bool firstRender)
        {
            // The first parameter pass runs before any render, while the reference is still null,
            // so the initial load happens here.
            if (firstRender)
            {
                logViewerRef?.RefreshLogs();
            }
            return Task.CompletedTask;
        }
        protected override void OnParametersSet()
        {
            // 页面只负责在进入路由时调用刷新，不参与数据结构处理
            logViewerRef?.RefreshLogs();
            base.OnParametersSet();
        }


        private async Task OnLogReceived(LogMessage logMessage)
        {
            await Task.CompletedTask;
        }
    }
}
