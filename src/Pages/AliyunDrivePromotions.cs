/*
 * Routed page that sets the document title from the localized "AliyunDrivePromotions" string,
 * passed through RuntimeInfoService.GetPageTitle. It then renders AliyunDrivePromotionComponent
 * without parameters, which supplies all visible content.
 */
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace CloudDriveModern.Pages;

[Route("/aliyun-drive-promotions")]
public class AliyunDrivePromotions : ComponentBase {
    [Inject] private RuntimeInfoService RuntimeInfoService { get; set; } = null!;
    [Inject] private IStringLocalizer<CloudDriveModern.Resources.SharedResources> Localizer { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // PageTitle produces no visible markup of its own; it only sets the browser tab title.
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.AddContent(2, RuntimeInfoService.GetPageTitle(Localizer["AliyunDrivePromotions"]));
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n\n");
        __builder.OpenComponent<AliyunDrivePromotionComponent>(4);
        __builder.CloseComponent();
    }
}
