/*
 * Shows the promotions that CloudDriveService returns for one fixed cloud name, lets the user
 * switch between them with tabs, and puts a QR code behind an agreement button. OnInitializedAsync
 * loads the list into promotions and picks the first entry as currentPromotion. BuildRenderTree
 * then chooses the loading, error, empty or card view from isLoading, errorMessage and the list.
 * After OnAgreeClicked sets agreed, the card renders a QR container that RenderQRCode fills
 * through the JavaScript function generateQRCode, and SelectPromotion redraws it when the tab
 * changes. PurchaseFinished reports the result to the service and then either raises
 * OnPurchaseCompleted or navigates to the membership view.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using CloudDriveSrv.Protos;
using CloudDriveModern.Services;
using CloudDriveModern.Resources;
using Microsoft.Extensions.Localization;

namespace CloudDriveModern.Components
{
    public class AliyunDrivePromotionComponent : ComponentBase, IDisposable
    {
        /// <summary>
        /// Raised after PurchaseFinished has reported the result; when no parent binds a handler,
        /// the component navigates to the membership view instead.
        /// </summary>
        [Parameter] public EventCallback OnPurchaseCompleted { get; set; }
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
        [Inject] private ViewService ViewService { get; set; } = null!;
        [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = null!;
        [Inject] private CloudDriveService CloudDriveService { get; set; } = null!;

        // 样式作用域属性
        private const string ScopeAttribute = "b-1ke8vewa70";

        // 状态变量
        private List<Promotion> promotions = new();
        /// <summary>
        /// The promotion shown in the card; it stays null until LoadPromotions finds at least one
        /// entry, and the title, subtitle, rules, notices and URL are all read from it.
        /// </summary>
        private Promotion? currentPromotion;
        /// <summary>
        /// Index of the active tab, which BuildRenderTree compares with each tab's index to mark
        /// one button active; it starts at 0 to match currentPromotion being promotions[0].
        /// </summary>
        private int selectedIndex = 0;
        /// <summary>
        /// True until OnInitializedAsync finishes, whether it succeeds or fails, so the first
        /// render shows only the spinner.
        /// </summary>
        private bool isLoading = true;
        /// <summary>
        /// When not null and loading has finished, the error view replaces the tabs and the
        /// promotion card.
        /// </summary>
        private string? errorMessage = null;
        /// <summary>
        /// Nothing here sets it back to false, so once the user agrees, switching tabs keeps the QR
        /// section visible and redraws the code for the newly selected promotion.
        /// </summary>
        private bool agreed = false;
        /// <summary>
        /// Only Dispose reads and sets this flag, so a second Dispose call changes nothing.
        /// </summary>
        private bool isDisposed = false;

        /// <summary>
        /// Builds the markup in a fixed priority: loading first, then error, then an empty list,
        /// then the card, so an errorMessage never shows while isLoading is true. Each element also
        /// gets ScopeAttribute so scoped styles apply. The numeric sequence arguments must stay the
        /// same for each position so the renderer can compare one render with the next.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "promotion-container");
            __builder.AddAttribute(2, ScopeAttribute);

            if (isLoading)
            {
                // 加载中
                __builder.OpenElement(3, "div");
                __builder.AddAttribute(4, "class", "loading-container");
                __builder.AddAttribute(5, ScopeAttribute);
                __builder.OpenElement(6, "div");
                __builder.AddAttribute(7, "class", "spinner-border text-primary");
                __builder.AddAttribute(8, "role", "status");
                __builder.AddAttribute(9, ScopeAttribute);
                __builder.OpenElement(10, "span");
                __builder.AddAttribute(11, "class", "visually-hidden");
                __builder.AddAttribute(12, ScopeAttribute);
                __builder.AddContent(13, Localizer["Loading"].Value);
                __builder.AddContent(14, "...");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(15, "\n            ");
                __builder.OpenElement(16, "p");
                __builder.AddAttribute(17, "class", "loading-text");
                __builder.AddAttribute(18, ScopeAttribute);
                __builder.AddContent(19, Localizer["LoadingPromotions"].Value);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else if (errorMessage != null)
            {
                // 错误提示
                __builder.OpenElement(20, "div");
                __builder.AddAttribute(21, "class", "error-container");
                __builder.AddAttribute(22, ScopeAttribute);
                __builder.OpenElement(23, "div");
                __builder.AddAttribute(24, "class", "alert alert-danger");
                __builder.AddAttribute(25, ScopeAttribute);
                __builder.AddMarkupContent(26, "<i class=\"fas fa-exclamation-triangle\" b-1ke8vewa70></i>\n                ");
                __builder.AddContent(27, errorMessage);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else if (promotions == null || !promotions.Any())
            {
                // 没有推广活动
                __builder.OpenElement(28, "div");
                __builder.AddAttribute(29, "class", "empty-state");
                __builder.AddAttribute(30, ScopeAttribute);
                __builder.AddMarkupContent(31, "<div class=\"empty-icon\" b-1ke8vewa70><i class=\"fas fa-gift\" b-1ke8vewa70></i></div>\n            ");
                __builder.OpenElement(32, "h3");
                __builder.AddAttribute(33, ScopeAttribute);
                __builder.AddContent(34, Localizer["NoPromotionsAvailable"].Value);
                __builder.CloseElement();
                __builder.AddMarkupContent(35, "\n            ");
                __builder.OpenElement(36, "p");
                __builder.AddAttribute(37, ScopeAttribute);
                __builder.AddContent(38, Localizer["NoPromotionsDescription"].Value);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                // 多个推广活动时显示标签页
                if (promotions.Count > 1)
                {
                    // Tabs appear only when there are two or more promotions; a single promotion
                    // shows just the card.
                    __builder.OpenElement(39, "div");
                    __builder.AddAttribute(40, "class", "promotion-tabs");
                    __builder.AddAttribute(41, ScopeAttribute);
                    __builder.OpenElement(42, "div");
                    __builder.AddAttribute(43, "class", "tabs-container");
                    __builder.AddAttribute(44, ScopeAttribute);
                    for (int i = 0; i < promotions.Count; i++)
                    {
                        // Copies the loop variable so each click handler captures its own index;
                        // capturing i itself would make every tab pass promotions.Count once the
                        // loop has ended.
                        int index = i;
                        // Example: with selectedIndex 1 the second tab gets "tab-button active"
                        // and the others get "tab-button " with a trailing space.
                        string tabClass = "tab-button " + (index == selectedIndex ? "active" : "");
                        __builder.OpenElement(45, "button");
                        __builder.AddAttribute(46, "class", tabClass);
                        // Binding the callback to this makes the component re-render after
                        // SelectPromotion completes, on top of the StateHasChanged call inside it.
                        __builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectPromotion(index)));
                        __builder.AddAttribute(48, ScopeAttribute);
                        __builder.AddContent(49, promotions[index].Title);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }

                __builder.OpenElement(50, "div");
                __builder.AddAttribute(51, "class", "promotion-card");
                __builder.AddAttribute(52, ScopeAttribute);

                // 卡片头部
                __builder.OpenElement(53, "div");
                __builder.AddAttribute(54, "class", "card-header");
                __builder.AddAttribute(55, ScopeAttribute);
                __builder.OpenElement(56, "h2");
                __builder.AddAttribute(57, "class", "promotion-title");
                __builder.AddAttribute(58, ScopeAttribute);
                __builder.AddContent(59, currentPromotion?.Title);
                __builder.CloseElement();
                // The subtitle paragraph is left out when the subtitle is null or empty, so the
                // header then holds only the title.
                if (!string.IsNullOrEmpty(currentPromotion?.SubTitle))
                {
                    __builder.OpenElement(60, "p");
                    __builder.AddAttribute(61, "class", "promotion-subtitle");
                    __builder.AddAttribute(62, ScopeAttribute);
                    __builder.AddContent(63, currentPromotion.SubTitle);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(64, "\n\n            ");

                // 卡片主体
                __builder.OpenElement(65, "div");
                __builder.AddAttribute(66, "class", "card-body");
                __builder.AddAttribute(67, ScopeAttribute);

                // The QR section appears only after the user agrees. Its empty container with id
                // aliyun-qr-container is the element that RenderQRCode fills, so this id must
                // match the string used there and in OnAgreeClicked's timing.
                if (agreed)
                {
                    // 二维码区域
                    __builder.OpenElement(68, "div");
                    __builder.AddAttribute(69, "class", "qr-section");
                    __builder.AddAttribute(70, ScopeAttribute);
                    __builder.OpenElement(71, "div");
                    __builder.AddAttribute(72, "class", "qr-container");
                    __builder.AddAttribute(73, "id", "aliyun-qr-container");
                    // Clicking the QR image area opens the promotion URL in a new browser tab
                    // through OpenLink.
                    __builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenLink));
                    __builder.AddAttribute(75, ScopeAttribute);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(76, "\n                        ");
                    __builder.OpenElement(77, "div");
                    __builder.AddAttribute(78, "class", "qr-instructions");
                    __builder.AddAttribute(79, ScopeAttribute);
                    __builder.OpenElement(80, "p");
                    __builder.AddAttribute(81, "class", "instruction-text");
                    __builder.AddAttribute(82, ScopeAttribute);
                    __builder.AddContent(83, Localizer["AliyunDriveQRInstructions"].Value);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(84, "\n                            ");
                    __builder.OpenElement(85, "button");
                    __builder.AddAttribute(86, "class", "btn btn-success btn-lg w-100");
                    // This button reports completion through PurchaseFinished, which then hands
                    // control to the parent callback or to the membership view.
                    __builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PurchaseFinished));
                    __builder.AddAttribute(88, ScopeAttribute);
                    __builder.AddMarkupContent(89, "<i class=\"fas fa-credit-card\" b-1ke8vewa70></i>\n                                ");
                    __builder.AddContent(90, Localizer["PurchaseCompleted"].Value);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }

                // 规则区域
                __builder.OpenElement(91, "div");
                __builder.AddAttribute(92, "class", "rules-section");
                __builder.AddAttribute(93, ScopeAttribute);
                __builder.OpenElement(94, "h3");
                __builder.AddAttribute(95, "class", "rules-title");
                __builder.AddAttribute(96, ScopeAttribute);
                __builder.AddMarkupContent(97, "<i class=\"fas fa-list-check\" b-1ke8vewa70></i>\n                        ");
                __builder.AddContent(98, Localizer["PromotionRules"].Value);
                __builder.CloseElement();
                __builder.AddMarkupContent(99, "\n                    ");
                __builder.OpenElement(100, "div");
                __builder.AddAttribute(101, "class", "rules-content");
                __builder.AddAttribute(102, ScopeAttribute);
                // GetCurrentRules turns the Rules text into one item per non-empty line; with no
                // rules the section keeps its heading but lists nothing.
                foreach (var rule in GetCurrentRules())
                {
                    __builder.OpenElement(103, "div");
                    __builder.AddAttribute(104, "class", "rule-item");
                    __builder.AddAttribute(105, ScopeAttribute);
                    __builder.AddMarkupContent(106, "<i class=\"fas fa-coins text-primary\" b-1ke8vewa70></i>\n                                ");
                    __builder.OpenElement(107, "span");
                    __builder.AddAttribute(108, ScopeAttribute);
                    __builder.AddContent(109, rule);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();

                // 注意事项区域
                if (GetCurrentNotices().Any())
                {
                    __builder.OpenElement(110, "div");
                    __builder.AddAttribute(111, "class", "notices-section");
                    __builder.AddAttribute(112, ScopeAttribute);
                    __builder.OpenElement(113, "h3");
                    __builder.AddAttribute(114, "class", "notices-title");
                    __builder.AddAttribute(115, ScopeAttribute);
                    __builder.AddMarkupContent(116, "<i class=\"fas fa-exclamation-triangle\" b-1ke8vewa70></i>\n                            ");
                    __builder.AddContent(117, Localizer["ImportantNotices"].Value);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(118, "\n                        ");
                    __builder.OpenElement(119, "div");
                    __builder.AddAttribute(120, "class", "notices-content");
                    __builder.AddAttribute(121, ScopeAttribute);
                    foreach (var notice in GetCurrentNotices())
                    {
                        __builder.OpenElement(122, "div");
                        __builder.AddAttribute(123, "class", "notice-item");
                        __builder.AddAttribute(124, ScopeAttribute);
                        __builder.AddMarkupContent(125, "<i class=\"fas fa-warning text-warning\" b-1ke8vewa70></i>\n                                    ");
                        __builder.OpenElement(126, "span");
                        __builder.AddAttribute(127, ScopeAttribute);
                        __builder.AddContent(128, notice);
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }

                // 同意区域
                if (!agreed)
                {
                    // The agreement block shows only until the user agrees, so it and the QR
                    // section are never on screen together.
                    __builder.OpenElement(129, "div");
                    __builder.AddAttribute(130, "class", "agreement-section");
                    __builder.AddAttribute(131, ScopeAttribute);
                    __builder.OpenElement(132, "div");
                    __builder.AddAttribute(133, "class", "agreement-content");
                    __builder.AddAttribute(134, ScopeAttribute);
                    __builder.OpenElement(135, "p");
                    __builder.AddAttribute(136, "class", "agreement-text");
                    __builder.AddAttribute(137, ScopeAttribute);
                    __builder.AddContent(138, Localizer["ReadAndAgreeRules"].Value);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(139, "\n                            ");
                    __builder.OpenElement(140, "button");
                    __builder.AddAttribute(141, "class", "btn btn-primary btn-lg w-100");
                    __builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAgreeClicked));
                    __builder.AddAttribute(143, ScopeAttribute);
                    __builder.AddMarkupContent(144, "<i class=\"fas fa-check\" b-1ke8vewa70></i>\n                                ");
                    __builder.AddContent(145, Localizer["AgreeAndContinue"].Value);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }

                // Closes card-body and then promotion-card; the final CloseElement below closes
                // the outer container opened at the top.
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.CloseElement();
        }

        /// <summary>
        /// LoadPromotions catches its own failures, so this catch covers only exceptions that
        /// escape it; the finally clears isLoading in every case, so the render after
        /// initialization never stays on the spinner.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                await LoadPromotions();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] AliyunDrivePromotions: OnInitializedAsync failed: " + ex.Message);
                // The LocalizedString from the indexer is converted implicitly to its text when it
                // is assigned to the string field.
                errorMessage = Localizer["FailedToLoadPromotions"];
            }
            finally
            {
                isLoading = false;
            }
        }

        /// <summary>
        /// 加载阿里云盘推广活动
        /// </summary>
        private async Task LoadPromotions()
        {
            try
            {
                // Fetches promotions for a fixed cloud-name literal; PurchaseFinished passes the
                // same literal, so both must change together.
                var response = await CloudDriveService.GetPromotionsByCloudAsync("阿里云盘Open");
                // ToList materializes the response so the tabs can index it and count it
                // repeatedly during rendering.
                promotions = response.ToList();

                // With an empty result currentPromotion stays null and selectedIndex stays 0, so
                // the render shows the empty state.
                if (promotions.Any())
                {
                    currentPromotion = promotions[0];
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] AliyunDrivePromotions: LoadPromotions failed: " + ex.Message);
                errorMessage = Localizer["FailedToLoadPromotions"];
            }
        }

        /// <summary>
        /// 选择推广活动
        /// </summary>
        private async Task SelectPromotion(int index)
        {
            selectedIndex = index;
            // Updates both the tab highlight and the card content, because the card reads
            // everything from currentPromotion.
            currentPromotion = promotions[index];

            // 如果用户已经同意，重新渲染二维码
            if (agreed)
            {
                // The QR container exists in the DOM only while agreed is true, so the redraw is
                // skipped before the user agrees.
                await RenderQRCode();
            }

            StateHasChanged();
        }

        /// <summary>
        /// 用户同意推广活动
        /// </summary>
        private async Task OnAgreeClicked()
        {
            // Setting agreed and calling StateHasChanged queues the render that adds the QR
            // container to the page.
            agreed = true;
            StateHasChanged();

            // 等待DOM更新后渲染二维码
            await Task.Delay(100);
            await RenderQRCode();

            // 同意后将卡片头部滚动到可见位置
            try
            {
                // Uses eval to scroll the first element with class card-header to the top of the
                // view; the optional chaining does nothing when no such element exists, and any
                // interop failure is only logged.
                await JSRuntime.InvokeVoidAsync("eval", "document.querySelector('.card-header')?.scrollIntoView({ behavior: 'auto', block: 'start' })");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] AliyunDrivePromotions: Failed to scroll card header into view: " + ex.Message);
            }
        }

        /// <summary>
        /// 渲染二维码
        /// </summary>
        private async Task RenderQRCode()
        {
            // Needs a current promotion with a non-empty Url; otherwise it writes only a debug
            // line naming whichever value is missing.
            if (currentPromotion != null && !string.IsNullOrEmpty(currentPromotion.Url))
            {
                try
                {
                    // Passes the container id and the URL to the page-level generateQRCode
                    // function, which draws into that element.
                    await JSRuntime.InvokeVoidAsync("generateQRCode", "aliyun-qr-container", currentPromotion.Url);
                }
                catch (Exception ex)
                {
                    // A failed draw is logged and then followed by a separate check for the
                    // container, whose own failure is also only logged, so no exception leaves
                    // this method.
                    Console.WriteLine("[ERROR] AliyunDrivePromotions: Failed to render QR code: " + ex.Message);

                    // 尝试检查元素是否存在
                    try
                    {
                        var exists = await JSRuntime.InvokeAsync<bool>("eval", "document.getElementById('aliyun-qr-container') !== null");
                    }
                    catch (Exception ex2)
                    {
                        Console.WriteLine("[ERROR] AliyunDrivePromotions: Failed to check element existence: " + ex2.Message);
                    }
                }
            }
            else
            {
                Console.WriteLine("[DEBUG] AliyunDrivePromotions: Cannot render QR code - promotion: " + (currentPromotion?.Title ?? "null") + ", URL: " + (currentPromotion?.Url ?? "null"));
            }
        }

        /// <summary>
        /// 在新窗口打开链接
        /// </summary>
        private async Task OpenLink()
        {
            // Does nothing when there is no promotion or URL, which matches the guard in
            // RenderQRCode.
            if (currentPromotion != null && !string.IsNullOrEmpty(currentPromotion.Url))
            {
                try
                {
                    // The interop identifier open resolves to window.open, and the target _blank
                    // opens the URL in a new tab or window.
                    await JSRuntime.InvokeVoidAsync("open", currentPromotion.Url, "_blank");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[ERROR] AliyunDrivePromotions: Failed to open link: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// 确认购买完成
        /// </summary>
        private async Task PurchaseFinished()
        {
            try
            {
                // Reports the result for the same cloud name used in LoadPromotions, passing null
                // for both other arguments.
                await CloudDriveService.UpdatePromotionResultByCloudAsync("阿里云盘Open", null, null);

                // 如果有回调函数，调用它；否则跳转到会员中心
                if (OnPurchaseCompleted.HasDelegate)
                {
                    // A bound parent handler decides what happens next; without one, ViewService
                    // switches the app to the membership view.
                    await OnPurchaseCompleted.InvokeAsync();
                }
                else
                {
                    ViewService.NavigateToView("membership");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] AliyunDrivePromotions: PurchaseFinished failed: " + ex.Message);
                // On failure the callback and the navigation are both skipped and errorMessage is
                // set, so the error view shows from the next render.
                errorMessage = Localizer["FailedToUpdatePromotion"];
            }
        }

        /// <summary>
        /// 获取当前推广活动的规则列表
        /// </summary>
        private List<string> GetCurrentRules()
        {
            if (currentPromotion == null || string.IsNullOrEmpty(currentPromotion.Rules))
            {
                return new List<string>();
            }

            // Example: "A\n\nB" gives ["A","B"] because the empty entry between two newlines is
            // dropped; text with "\r\n" line endings would leave a trailing \r on each item.
            return currentPromotion.Rules.Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// 获取当前推广活动的注意事项列表
        /// </summary>
        private List<string> GetCurrentNotices()
        {
            if (currentPromotion == null || string.IsNullOrEmpty(currentPromotion.Notice))
            {
                return new List<string>();
            }

            // Splits the notice text the same way as GetCurrentRules, one entry per non-empty
            // line.
            return currentPromotion.Notice.Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// Only sets isDisposed; the component holds no subscriptions here that it must release.
        /// </summary>
        public void Dispose()
        {
            if (!isDisposed)
            {
                isDisposed = true;
            }
        }
    }
}
