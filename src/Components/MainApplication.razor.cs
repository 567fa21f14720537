/*
 * Shows the page that ViewService selects inside a single main-application div. OnInitializedAsync
 * subscribes to ViewService.ViewChanged, reads the startup-page entry from browser localStorage,
 * passes it to ViewService.InitializeWithStartupPageAsync and then copies ViewService.CurrentView
 * into currentView. Later view changes arrive through OnViewChanged, which stores the new name and
 * requests a re-render, and Dispose removes that subscription. GetCurrentComponentContent maps the
 * view name to a page component and falls back to the Index page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.Localization;
using CloudDriveModern.Services;
using CloudDriveModern.Resources;

namespace CloudDriveModern.Components
{
    public class MainApplication : ComponentBase, IDisposable
    {
        [Inject] private ViewService ViewService { get; set; } = null!;
        [Inject] private Microsoft.JSInterop.IJSRuntime JSRuntime { get; set; } = null!;
        [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = null!;
        
        /// <summary>
        /// Key for the switch in GetCurrentComponentContent; the initial empty string renders the
        /// Index page until initialization sets a view.
        /// </summary>
        private string currentView = "";

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "main-application");
            // The fragment reads currentView when it runs, not when it is created, so each render
            // after OnViewChanged shows the page for the latest view.
            __builder.AddContent(2, GetCurrentComponentContent());
            __builder.CloseElement();
        }

        /// <summary>
        /// The subscription comes before initialization, so if ViewChanged fires during
        /// InitializeWithStartupPageAsync, currentView is already updated before the explicit
        /// assignment runs. localStorage.getItem returns null when the key is absent, which is why
        /// the result is read as a nullable string.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // Subscribe to view changes
            ViewService.ViewChanged += OnViewChanged;
            
            // Initialize with startup page
            await ViewService.InitializeWithStartupPageAsync(await JSRuntime.InvokeAsync<string?>("localStorage.getItem", "startup-page"));
            
            // Set initial view
            currentView = ViewService.CurrentView;
        }

        /// <summary>
        /// The event may be raised outside the renderer's synchronization context, so
        /// StateHasChanged is dispatched through InvokeAsync; the returned task is not awaited, so
        /// the handler returns at once.
        /// </summary>
        private void OnViewChanged(string newView)
        {
            currentView = newView;
            InvokeAsync(StateHasChanged);
        }

        public void Dispose()
        {
            // Unsubscribing stops the service from holding a reference to this component and from
            // triggering renders on it after disposal.
            ViewService.ViewChanged -= OnViewChanged;
        }

        /// <summary>
        /// Example: "files" opens Pages.Files, while "dashboard", "", "account" and any unknown
        /// name all open Pages.Index. Every branch uses sequence number 0 for its single component,
        /// and the renderer replaces the page when the component type at that position changes.
        /// </summary>
        private RenderFragment GetCurrentComponentContent()
        {
            return builder =>
            {
                switch (currentView)
                {
                    case "dashboard":
                        builder.OpenComponent(0, typeof(CloudDriveModern.Pages.Index));
                        builder.CloseComponent();
                        break;
                    case "":
                        builder.OpenComponent(0, typeof(CloudDriveModern.Pages.Index));
                        builder.CloseComponent();
                        break;
                    case "files":
                        builder.OpenComponent(0, typeof(CloudDriveModern.Pages.Files));
                        builder.CloseComponent();
                        break;
                    case "shared":
                        builder.OpenComponent(0, typeof(CloudDriveModern.Pages.Shared));
                        builder.CloseComponent();
                        break;
                    case "recent":
                        builder.OpenComponent(0, typeof(CloudDriveModern.Pages.Recent));
                        builder.CloseComponent();
                        break;
                    case "favorites":
                        builder.OpenComponent(0, typeof(CloudDriveModern.Pages.Favorites));
                        builder.CloseComponent();
                        break;
                    case "tasks":
                        builder.OpenComponent(0, typeof(CloudDriveModern.Pages.Tasks));
                        builder.CloseComponent();
                        break;
                    case "mounts":
                        builder.OpenComponent(0, typeof(CloudDriveModern.Pages.Mounts));
                        builder.CloseComponent();
                        break;
                    case "cloudstorages":
                        builder.OpenComponent(0, typeof(CloudDriveModern.Pages.CloudStorages));
                        builder.CloseComponent();
                        break;
                    case "backups":
                        builder.OpenComponent(0, typeof(CloudDriveModern.Pages.Backups));
                        builder.CloseComponent();
                        break;
                    case "devices":
                        builder.OpenComponent(0, typeof(CloudDriveModern.Pages.Devices));
                        builder.CloseComponent();
                        break;
                    case "membership":
                        builder.OpenComponent(0, typeof(CloudDriveModern.Pages.Membership));
                        builder.CloseComponent();
                        break;
                    case "profile":
                        builder.OpenComponent(0, typeof(CloudDriveModern.Pages.Profile));
                        builder.CloseComponent();
                        break;
                    case "performance":
                        builder.OpenComponent(0, typeof(CloudDriveModern.Pages.Performance));
                        builder.CloseComponent();
                        break;
                    case "settings":
                        builder.OpenComponent(0, typeof(CloudDriveModern.Pages.Settings));
                        builder.CloseComponent();
                        break;
                    case "webdav":
                        builder.OpenComponent(0, typeof(CloudDriveModern.Pages.WebDav));
                        builder.CloseComponent();
                        break;
                    case "api-tokens":
                        builder.OpenComponent(0, typeof(CloudDriveModern.Pages.ApiTokens));
                        builder.CloseComponent();
                        break;
                    case "logs":
                        builder.OpenComponent(0, typeof(CloudDriveModern.Pages.Logs));
                        builder.CloseComponent();
                        break;
                    case "account":
                        builder.OpenComponent(0, typeof(CloudDriveModern.Pages.Index));
                        builder.CloseComponent();
                        break;
                    case "about":
                        builder.OpenComponent(0, typeof(CloudDriveModern.Pages.About));
                        builder.CloseComponent();
                        break;
                    case "aliyun-promotions":
                        builder.OpenComponent(0, typeof(CloudDriveModern.Pages.AliyunDrivePromotions));
                        builder.CloseComponent();
                        break;
                    case "cloud115-promotions":
                        builder.OpenComponent(0, typeof(CloudDriveModern.Pages.Cloud115Promotions));
                        builder.CloseComponent();
                        break;
                    default:
                        builder.OpenComponent(0, typeof(CloudDriveModern.Pages.Index));
                        builder.CloseComponent();
                        break;
                }
            };
        }

    }
}
