/*
 * Backs the membership page by reading named roles from the account status or from a plan to show
 * limits and whether features are on, tracking which plans have their benefit lists expanded, and
 * opening a mail client through JS interop. Each lookup takes the first role whose name matches.
 * For limits, a missing role, a role without a value or a value of zero shows as the localized
 * "Unlimited". Dispose detaches OnAccountStatusUpdated from the AccountStatusService event.
 */
using CloudDriveModern.Services;
using CloudDriveSrv.Protos;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using TinyPinyin;

namespace CloudDriveModern.Pages
{
    public partial class Membership : ComponentBase, IDisposable
    {
        private string GetMaxMountPoints()
        {
            // A null AccountStatus or role list gives null here, which is handled the same as
            // having no matching role.
            var role = AccountStatus?.AccountRoles?.FirstOrDefault(r => r.RoleName == "max_local_mounts");
            // Example: value 0 gives "Unlimited" and value 5 gives "5".
            return role == null || !role.HasValue || role.Value == 0 ? Localizer["Unlimited"] : role.Value.ToString();
        }

        private bool IsFeatureEnabled(string roleName)
        {
            var role = AccountStatus?.AccountRoles?.FirstOrDefault(r => r.RoleName == roleName);
            // A role present without a value counts as enabled, while a role with a value needs it
            // above zero. A missing role, or a value of 0 or below, is disabled, so a valueless
            // role reads as an unlimited limit and also as an enabled feature.
            return role != null && (!role.HasValue || role.Value > 0);
        }

        private string GetFileEncryptionLimit()
        {
            var role = AccountStatus?.AccountRoles?.FirstOrDefault(r => r.RoleName == "file_encryption_max_size_kb");
            // A non-zero value goes to FormatFileSize as is, with no unit conversion here.
            return role == null || !role.HasValue || role.Value == 0 ? Localizer["Unlimited"] : FormatFileSize(role.Value);
        }

        private string GetPlanRoleValue(CloudDrivePlan plan, string roleName)
        {
            var role = plan.PlanRoles?.FirstOrDefault(r => r.RoleName == roleName);
            // Applies the same rules as GetMaxMountPoints, but to the plan's own roles, and a null
            // PlanRoles also yields "Unlimited".
            return role == null || !role.HasValue || role.Value == 0 ? Localizer["Unlimited"] : role.Value.ToString();
        }

        private bool IsPlanFeatureEnabled(CloudDrivePlan plan, string roleName)
        {
            var role = plan.PlanRoles?.FirstOrDefault(r => r.RoleName == roleName);
            return role != null && (!role.HasValue || role.Value > 0);
        }

        private string GetPlanFileEncryptionLimit(CloudDrivePlan plan)
        {
            var role = plan.PlanRoles?.FirstOrDefault(r => r.RoleName == "file_encryption_max_size_kb");
            return role == null || !role.HasValue || role.Value == 0 ? Localizer["Unlimited"] : FormatFileSize(role.Value);
        }

        private void TogglePlanBenefits(string planId)
        {
            // Expansion is kept per plan id in a set, so calling this twice for the same id
            // restores the previous state.
            if (showPlanBenefits.Contains(planId))
                showPlanBenefits.Remove(planId);
            else
                showPlanBenefits.Add(planId);
            StateHasChanged();
        }

        private void ToggleAllPlanFeatures()
        {
            showAllPlanBenefits = !showAllPlanBenefits;
            // Turning the show-all flag off also clears the individual expansions, so every plan
            // collapses. Turning it on leaves the set untouched.
            if (!showAllPlanBenefits)
                showPlanBenefits.Clear();
            StateHasChanged();
        }

        private async Task ContactForPlan(CloudDrivePlan plan)
        {
            try
            {
                // Open mailto link for user who have a disability card.
                var contactEmail = "support@mail.example";
                // Both parts are escaped so the non-ASCII text and the angle brackets survive
                // inside the mailto query string.
                var subject = Uri.EscapeDataString("申请视障用户终身会员优惠码");
                var body = Uri.EscapeDataString("<请提供您的姓名和残疾证编号>");
                var mailtoLink = $"mailto:{contactEmail}?subject={subject}&body={body}";
                await JSRuntime.InvokeVoidAsync("open", mailtoLink, "_blank");
                // The plan is used only for this log line, so every plan opens the same message.
                Console.WriteLine("[INFO] Membership: Opened email client for plan: " + plan.Name);
            }
            catch (Exception ex)
            {
                // A failure is only written to the console and the user gets no message.
                Console.WriteLine("[ERROR] Membership: Failed to open email client: " + ex.Message);
            }
        }

        public void Dispose()
        {
            // Without this, the service's event would keep a reference to the disposed component
            // and keep calling its handler.
            AccountStatusService.AccountStatusUpdated -= OnAccountStatusUpdated;
        }

        [Inject] private IJSRuntime JSRuntime { get; set; }
        [Inject] private NavigationManager Navigation { get; set; }
        [Inject] private IStringLocalizer<CloudDriveModern.Resources.SharedResources> Localizer { get; set; }
        [Inject] private RuntimeInfoService RuntimeInfoService { get; set; }
        [Inject] private AuthenticationService AuthenticationService { get; set; }
        [Inject] private Services.AccountStatusService AccountStatusService { get; set; } = default!;
        [Inject] private Services.CloudDriveService CloudDriveService { get; set; } = default!;

        private List<CloudDrivePlan> plans = new();
        private bool isLoading = true;
        private string activationCode = "";
        private string activationMessage = "";
        /// <summary>
        /// Holds the ids of the plans whose benefit lists are currently expanded.
        /// </summary>
        private HashSet<string> showPlanBenefits = new();
        private string couponCode = "";
        private string couponMessage = "";
        private string couponDescription = "";
        private List<BalanceLog> balanceLogs = new();
        private string transferToUserName = "";
        private string transferAmount = "";
        private string transferPassword = "";
        private string transferMessage = "";
        private string confirmTransferMessage = "";
        private string generatedReferralCode = "";
        private string activationConfirmPlanDescription = "";
    }
}
