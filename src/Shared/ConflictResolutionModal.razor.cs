/*
 * Code-behind for a Blazor modal where the user picks how move conflicts are handled: overwrite,
 * rename or skip, plus whether the choice applies recursively. Mouse clicks and keys (Enter,
 * Space, arrows, Escape) all end in SelectPolicy, NavigateOptions or CloseModal, and these share
 * selectedPolicy and applyRecursively. ConfirmSelection passes both values to OnPolicySelected,
 * then CloseModal resets them and raises OnClosed. The same reset runs whenever the parent sets
 * IsVisible to false. After a render, JavaScript moves keyboard focus to the modal or to the
 * selected card.
 */
using CloudDriveSrv.Protos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Localization;
using CloudDriveModern.Resources;

namespace CloudDriveModern.Shared
{
    public partial class ConflictResolutionModal : ComponentBase
    {
        [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
        [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = default!;

        /// <summary>
        /// 模态框是否可见
        /// </summary>
        [Parameter] public bool IsVisible { get; set; }

        [Parameter] public List<string> ConflictingFiles { get; set; } = new();
        
        /// <summary>
        /// Null means nothing is chosen yet; ConfirmSelection does nothing while it is null.
        /// </summary>
        private MoveFileRequest.Types.ConflictPolicy? selectedPolicy = null;
        private bool applyRecursively = true; // 用于"应用于所有子文件夹"选项的状态
        /// <summary>
        /// Holds IsVisible as of the previous render, so the modal gets focus only when it changes
        /// from hidden to shown.
        /// </summary>
        private bool wasVisible = false;

        /// <summary>
        /// 用户选择了冲突解决方案时触发
        /// </summary>
        [Parameter] public EventCallback<(MoveFileRequest.Types.ConflictPolicy Policy, bool ApplyRecursively)> OnPolicySelected { get; set; }

        /// <summary>
        /// 模态框关闭时触发
        /// </summary>
        [Parameter] public EventCallback OnClosed { get; set; }

        /// <summary>
        /// 用户选择冲突解决策略
        /// </summary>
        private void SelectPolicy(MoveFileRequest.Types.ConflictPolicy policy)
        {
            selectedPolicy = policy;
            StateHasChanged();
        }

        /// <summary>
        /// 处理键盘事件以支持无障碍访问
        /// </summary>
        private async Task HandleKeyDown(KeyboardEventArgs e, MoveFileRequest.Types.ConflictPolicy policy)
        {
            // Enter and Space only select the option; confirming is a separate step.
            if (e.Key == "Enter" || e.Key == " ")
            {
                SelectPolicy(policy);
                
                await Task.Delay(1);
            }
            else if (e.Key == "ArrowDown" || e.Key == "ArrowUp")
            {
                // 支持箭头键导航
                await NavigateOptions(e.Key == "ArrowDown");
            }
            else if (e.Key == "Escape")
            {
                await CloseModal();
            }
        }

        /// <summary>
        /// 处理箭头键导航
        /// </summary>
        private async Task NavigateOptions(bool down)
        {
            var policies = new[]
            {
                MoveFileRequest.Types.ConflictPolicy.Overwrite,
                MoveFileRequest.Types.ConflictPolicy.Rename,
                MoveFileRequest.Types.ConflictPolicy.Skip
            };

            // With nothing selected, the first arrow press picks Overwrite, whichever way the
            // arrow points.
            if (!selectedPolicy.HasValue)
            {
                selectedPolicy = policies[0];
            }
            else
            {
                var currentIndex = Array.IndexOf(policies, selectedPolicy.Value);
                if (down)
                {
                    // Wraps at the end of the list: from Skip (index 2), (2 + 1) % 3 = 0 gives
                    // Overwrite.
                    currentIndex = (currentIndex + 1) % policies.Length;
                }
                else
                {
                    // Adding the length keeps the operand non-negative, because C# % keeps the
                    // sign of the dividend: from Overwrite, (0 - 1 + 3) % 3 = 2 gives Skip.
                    currentIndex = (currentIndex - 1 + policies.Length) % policies.Length;
                }
                selectedPolicy = policies[currentIndex];
            }

            StateHasChanged();
            
            // 聚焦到选中的选项
            var selectedCardSelector = ".option-card[aria-checked=\"true\"]";
            try
            {
                // setTimeout with a string runs that code after 100 ms, so the re-rendered card is
                // found by its aria-checked="true" attribute; JavaScript failures are swallowed.
                await JSRuntime.InvokeVoidAsync("setTimeout", $"document.querySelector('{selectedCardSelector}')?.focus()", 100);
            }
            catch
            {
                // 忽略JavaScript错误
            }
        }

        /// <summary>
        /// 用户确认选择
        /// </summary>
        private async Task ConfirmSelection()
        {
            if (selectedPolicy.HasValue)
            {
                // The parent receives the policy before CloseModal clears it.
                await OnPolicySelected.InvokeAsync((selectedPolicy.Value, applyRecursively));
                await CloseModal();
            }
        }

        /// <summary>
        /// 关闭模态框
        /// </summary>
        private async Task CloseModal()
        {
            // 重置状态
            selectedPolicy = null;
            applyRecursively = true; // 重置应用递归状态
            // OnClosed is raised after the reset, so the parent already sees cleared state.
            await OnClosed.InvokeAsync();
            StateHasChanged();
        }

        /// <summary>
        /// Clears the selection when the parent hides the modal without going through CloseModal.
        /// </summary>
        protected override void OnParametersSet()
        {
            // 当模态框隐藏时，重置选择和设置
            if (!IsVisible)
            {
                selectedPolicy = null;
                applyRecursively = true;
            }
        }

        /// <summary>
        /// 在模态框显示后自动聚焦到主要内容
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Example: the last render was hidden and this one is visible, so justShown is true;
            // the next render sets it false.
            var justShown = IsVisible && !wasVisible;
            wasVisible = IsVisible;
            if (justShown)
            {
                try
                {
                    // This runs only on the render that shows the modal, so later re-renders
                    // leave focus on the selected card.
                    await JSRuntime.InvokeVoidAsync("setTimeout", "document.querySelector('.modal-content')?.focus()", 100);
                }
                catch
                {
                    // 忽略JavaScript错误
                }
            }
        }
    }
} 
