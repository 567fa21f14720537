/*
 * Renders a Bootstrap dropdown for choosing the UI culture. The button shows the flag of the
 * culture actually in effect, and the list shows each culture from
 * CultureService.GetSupportedCultures, marking the stored choice as active. Both values are loaded
 * once at initialization; choosing a different entry passes it to CultureService.SetCultureAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using CloudDriveModern.Services;
using CloudDriveModern.Resources;
using Microsoft.Extensions.Localization;

namespace CloudDriveModern.Shared
{
    public class LanguageSwitcher : ComponentBase
    {
        [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = null!;
        [Inject] private CultureService CultureService { get; set; } = null!;

        /// <summary>
        /// Holds the stored preference, which may be "auto", and is compared with list entries to
        /// mark one active. actualCulture below drives the button flag. Until OnInitializedAsync
        /// finishes, the first render uses these defaults, so the button shows the US flag.
        /// </summary>
        private string currentCulture = "auto";
        private string actualCulture = "en-US";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "language-switcher dropdown");

            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "class", "btn btn-link language-btn");
            builder.AddAttribute(4, "data-bs-toggle", "dropdown");
            builder.AddAttribute(5, "aria-expanded", "false");
            builder.AddAttribute(6, "title", Localizer["Language"].Value);
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "flag-icon");
            builder.AddContent(9, new MarkupString(GetCurrentLanguageFlag()));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(10, "ul");
            builder.AddAttribute(11, "class", "dropdown-menu dropdown-menu-end");
            foreach (var culture in CultureService.GetSupportedCultures())
            {
                builder.OpenElement(12, "li");
                builder.OpenElement(13, "button");
                builder.AddAttribute(14, "class", "dropdown-item " + (IsCurrentCulture(culture) ? "active" : ""));
                // A foreach loop gives each iteration its own culture variable, so each lambda
                // switches to the entry it was built for.
                builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchCulture(culture)));
                builder.OpenElement(16, "span");
                builder.AddAttribute(17, "class", "flag-icon me-2");
                builder.AddContent(18, new MarkupString(GetCultureFlag(culture)));
                builder.CloseElement();
                builder.AddContent(19, " ");
                builder.AddContent(20, CultureService.GetCultureDisplayName(culture));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            currentCulture = await CultureService.GetStoredCultureAsync();
            actualCulture = await CultureService.GetCultureAsync();
        }

        private async Task SwitchCulture(string culture)
        {
            // Choosing the entry that matches the stored preference makes no service call.
            if (culture != currentCulture)
            {
                await CultureService.SetCultureAsync(culture);
            }
        }

        private bool IsCurrentCulture(string culture)
        {
            return culture == currentCulture;
        }

        private string GetCurrentLanguageFlag()
        {
            return GetCultureFlag(actualCulture);
        }

        private string GetCultureFlag(string culture)
        {
            // Returns fixed HTML that is rendered raw through MarkupString. Only en-US and zh-CN
            // have flags; "auto" and any unlisted culture both get the globe icon.
            return culture switch
            {
                "auto" => """<i class="fas fa-globe"></i>""",
                "en-US" => """<span class="fi fi-us" title="United States"></span>""",
                "zh-CN" => """<span class="fi fi-cn" title="China"></span>""",
                _ => """<i class="fas fa-globe"></i>"""
            };
        }
    }
}
