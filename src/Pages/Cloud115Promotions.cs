/*
 * Routed page that sets the document title from the localized "Cloud115Promotions" string via
 * RuntimeInfoService.GetPageTitle. It then renders the shared PromotionComponent with CloudName
 * "115open".
 */
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace CloudDriveModern.Pages;

[Route("/cloud115-promotions")]
public class Cloud115Promotions : ComponentBase {
    [Inject] private RuntimeInfoService RuntimeInfoService { get; set; } = null!;
    [Inject] private IStringLocalizer<CloudDriveModern.Resources.SharedResources> Localizer { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.AddContent(2, RuntimeInfoService.GetPageTitle(Localizer["Cloud115Promotions"]));
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n\n");
        __builder.OpenComponent<PromotionComponent>(4);
        // Unlike the Aliyun page, which uses a dedicated component, this page reuses
        // PromotionComponent and differs only by this CloudName value.
        __builder.AddAttribute(5, "CloudName", "115open");
        __builder.CloseComponent();
    }
}
