using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using CloudDriveSrv.Protos;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Localization;

namespace CloudDriveModern.Pages
{
    public partial class Membership : ComponentBase, IDisposable
    {
        /// <summary>
        /// Loads the status first, then the plans, and only then subscribes to
        /// AccountStatusUpdated. Pushed updates therefore only arrive after the initial load has
        /// assigned AccountStatus. Both loads catch their own exceptions, so a failure in either
        /// never stops the page from initializing.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadAccountStatus();
            await LoadPlans();
            
            // Subscribe to account status updates
            AccountStatusService.AccountStatusUpdated += OnAccountStatusUpdated;
        }

        private async Task LoadAccountStatus()
        {
            // The first re-render shows the loading indicator before the await. The one in finally
            // clears it whether or not the call succeeded.
            isLoading = true;
            StateHasChanged();
            
            try
            {
                AccountStatus = await AccountStatusService.GetAccountStatusAsync(false);
            }
            catch (Exception ex)
            {
                // On failure AccountStatus keeps whatever value it already had, and the error is
                // only logged.
                Console.WriteLine($"[ERROR] Membership: Failed to load account status: {ex.Message}");
            }
            finally
            {
                isLoading = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Shared refresh path used after activation, transfer, plan purchase, payment, promotion
        /// and referral actions. Unlike LoadAccountStatus, it calls RefreshAccountStatusAsync and
        /// reloads the plans while isLoading is still true, so both reloads share one loading
        /// period. If the status call throws, LoadPlans is skipped for that refresh.
        /// </summary>
        private async Task RefreshAccountStatus()
        {
            isLoading = true;
            StateHasChanged();
            
            try
            {
                AccountStatus = await AccountStatusService.RefreshAccountStatusAsync();
                await LoadPlans(); // Also refresh plans
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Membership: Failed to refresh account status: {ex.Message}");
            }
            finally
            {
                isLoading = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Has no busy flag or re-render of its own. The page renders afterwards: Blazor renders
        /// once OnInitializedAsync completes, and RefreshAccountStatus re-renders in its finally.
        /// </summary>
        private async Task LoadPlans()
        {
            try
            {
                // Set JWT token for authenticated gRPC call
                var token = await AuthenticationService.GetTokenAsync();
                if (!string.IsNullOrEmpty(token))
                {
                    CloudDriveService.SetJwtToken(token);
                }
                else
                {
                    // A missing token is only logged, and the plans call still goes ahead without
                    // a new token being set.
                    Console.WriteLine("[WARNING] Membership: No JWT token available for plans call");
                }
                
                var request = new Empty();
                var response = await CloudDriveService.GetCloudDrivePlansAsync(request);
                // ToList copies the repeated protobuf field into a plain list the page keeps after
                // the response is gone.
                plans = response.Plans.ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Membership: Failed to load plans: {ex.Message}");
                // The empty list means the page renders no plans after a failure instead of
                // keeping the previous list.
                plans = new List<CloudDrivePlan>();
            }
        }

        /// <summary>
        /// Copies the account's existing partner code and does nothing when there is no status or
        /// the code is empty. It relies on a page-level JavaScript function named copyToClipboard,
        /// and a failure there is only logged.
        /// </summary>
        private async Task CopyReferralCode()
        {
            if (!string.IsNullOrEmpty(AccountStatus?.PartnerReferralCode))
            {
                try
                {
                    await JSRuntime.InvokeVoidAsync("copyToClipboard", AccountStatus.PartnerReferralCode);
                    Console.WriteLine("[INFO] Membership: Referral code copied to clipboard");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] Membership: Failed to copy referral code: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// First step of a two-step redemption. It only asks the server what the code would grant
        /// and opens a confirmation modal. ConfirmActivation then redeems the same activationCode.
        /// </summary>
        private async Task CheckActivationCode()
        {
            // Only null or empty input is rejected here; whitespace-only text is sent to the
            // server.
            if (string.IsNullOrEmpty(activationCode))
            {
                activationMessage = Localizer["ActivationCodeCannotBeEmpty"];
                activationSuccess = false;
                StateHasChanged();
                return;
            }

            isProcessingActivation = true;
            // Clear any previous state when starting a new check
            activationMessage = "";
            StateHasChanged();

            try
            {
                // Set JWT token for authenticated gRPC call
                var token = await AuthenticationService.GetTokenAsync();
                if (!string.IsNullOrEmpty(token))
                {
                    CloudDriveService.SetJwtToken(token);
                }
                
                // Both CloudDriveSrv.Protos and Google.Protobuf.WellKnownTypes are imported and
                // each has a StringValue, so the type must be fully qualified to compile.
                var request = new CloudDriveSrv.Protos.StringValue { Value = activationCode };
                var response = await CloudDriveService.CheckActivationCodeAsync(request);
                
                // Show confirmation modal instead of directly activating
                activationConfirmPlanDescription = response.PlanDescription;
                showActivationConfirmModal = true;
            }
            catch (Grpc.Core.RpcException ex)
            {
                Console.WriteLine($"[ERROR] Membership: GRPC error checking activation code: {ex.Status.Detail}");
                // The server's status detail is preferred so the user sees the server's reason.
                // The localized fallback applies only when Detail is null.
                activationMessage = ex.Status.Detail ?? Localizer["ErrorCheckingActivationCode"];
                activationSuccess = false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Membership: Failed to check activation code: {ex.Message}");
                // For non-gRPC failures the raw exception message is shown to the user as is.
                activationMessage = ex.Message;
                activationSuccess = false;
            }
            finally
            {
                isProcessingActivation = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Clearing the stored description keeps a later confirmation from showing the previous
        /// code's plan.
        /// </summary>
        private void CloseActivationConfirmModal()
        {
            showActivationConfirmModal = false;
            activationConfirmPlanDescription = "";
            StateHasChanged();
        }

        private async Task ConfirmActivation()
        {
            // Ignores repeat clicks while a redemption is in flight, so the code is not sent to
            // ActivatePlanAsync twice at once.
            if (isProcessingActivationConfirm)
            {
                return;
            }

            isProcessingActivationConfirm = true;
            StateHasChanged();

            try
            {
                // Set JWT token for authenticated gRPC call
                var token = await AuthenticationService.GetTokenAsync();
                if (!string.IsNullOrEmpty(token))
                {
                    CloudDriveService.SetJwtToken(token);
                }
                else
                {
                    Console.WriteLine("[WARNING] Membership: No JWT token available for activation");
                }
                
                var request = new CloudDriveSrv.Protos.StringValue { Value = activationCode };
                var response = await CloudDriveService.ActivatePlanAsync(request);
                
                if (response.Success)
                {
                    // The description captured by CheckActivationCode is formatted into the
                    // success text, so it is read here before being cleared below.
                    activationMessage = Localizer["ActivationCodeRedeemedSuccessfully", activationConfirmPlanDescription];
                    activationSuccess = true;
                    activationCode = ""; // Clear the input
                    
                    // Close the modal
                    showActivationConfirmModal = false;
                    activationConfirmPlanDescription = "";
                    
                    // Refresh account status to show new plan
                    await RefreshAccountStatus();
                }
                else
                {
                    Console.WriteLine("[ERROR] Membership: Activation failed - Success = false");
                    activationMessage = Localizer["FailedToRedeemActivationCode"];
                    activationSuccess = false;
                    // On failure the modal closes but activationCode is kept, so the user can edit
                    // it or retry.
                    showActivationConfirmModal = false;
                }
            }
            catch (Grpc.Core.RpcException ex)
            {
                Console.WriteLine($"[ERROR] Membership: GRPC error activating plan: {ex.Status.Detail}");
                // Same fallback rule as in CheckActivationCode: the localized text is used only
                // when the gRPC detail is null.
                activationMessage = ex.Status.Detail ?? Localizer["ErrorActivatingPlan"];
                activationSuccess = false;
                showActivationConfirmModal = false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Membership: Failed to activate plan: {ex.Message}");
                activationMessage = ex.Message;
                activationSuccess = false;
                showActivationConfirmModal = false;
            }
            finally
            {
                isProcessingActivationConfirm = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Opens the modal before loading so the spinner shows at once. It empties the list first
        /// so entries from an earlier opening are not visible while loading. On failure the list
        /// stays empty; only a log line is written and no message field is set.
        /// </summary>
        private async Task ShowBalanceLog()
        {
            showBalanceLogModal = true;
            isLoadingBalanceLog = true;
            balanceLogs.Clear();
            StateHasChanged();
            
            try
            {
                // Set JWT token for authenticated gRPC call
                var token = await AuthenticationService.GetTokenAsync();
                if (!string.IsNullOrEmpty(token))
                {
                    CloudDriveService.SetJwtToken(token);
                }
                
                var response = await CloudDriveService.GetBalanceLogAsync();
                
                // Replaces the cleared list with a new one instead of filling the old instance.
                balanceLogs = response.Logs.ToList();
                Console.WriteLine($"[INFO] Membership: Balance log retrieved with {response.Logs.Count} entries");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Membership: Failed to load balance log: {ex.Message}");
            }
            finally
            {
                isLoadingBalanceLog = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Every opening starts from an empty form, so a previously typed recipient, amount or
        /// password is not carried over.
        /// </summary>
        private void ShowTransferBalance()
        {
            showTransferBalanceModal = true;
            // Reset transfer form
            transferToUserName = "";
            transferAmount = "";
            transferPassword = "";
            transferMessage = "";
            transferSuccess = false;
            StateHasChanged();
        }

        private void CloseBalanceLogModal()
        {
            showBalanceLogModal = false;
            StateHasChanged();
        }

        private void CloseTransferBalanceModal()
        {
            showTransferBalanceModal = false;
            StateHasChanged();
        }
        
        /// <summary>
        /// Opens the second confirmation step without validating. PerformTransferBalance repeats
        /// the checks before anything is sent.
        /// </summary>
        private void ShowTransferConfirmation()
        {
            showTransferConfirmModal = true;
            confirmTransferMessage = "";
            confirmTransferSuccess = false;
            // Clear previous transfer messages
            transferMessage = "";
            transferSuccess = false;
            StateHasChanged();
        }
        
        private void CloseTransferConfirmModal()
        {
            // Also clears the confirmation message, so an error from an earlier attempt is gone
            // when the modal reopens.
            showTransferConfirmModal = false;
            confirmTransferMessage = "";
            confirmTransferSuccess = false;
            StateHasChanged();
        }

        /// <summary>
        /// Previews the balance after a transfer, floored at zero. With a balance of 100: "30.5"
        /// gives 69.5; "1,000" parses as 1000 because of AllowThousands and gives 0; unparsable
        /// text such as "abc" returns the unchanged 100.
        /// </summary>
        private double GetRemainingBalanceAfterTransfer()
        {
            // The invariant culture makes the comma a thousands separator and the dot the decimal
            // point, whatever the current culture is.
            if (double.TryParse(transferAmount, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double amount))
            {
                return Math.Max(0, (AccountStatus?.AccountBalance ?? 0) - amount);
            }
            return AccountStatus?.AccountBalance ?? 0;
        }

        /// <summary>
        /// Requires all three fields to be non-blank after trimming, an amount above zero, and no
        /// more than the current balance. It uses the same parse options as PerformTransferBalance.
        /// With a balance of 50, "50" is valid but "50.01" and "0" are not. A missing AccountStatus
        /// counts as a balance of 0, so every amount fails.
        /// </summary>
        private bool IsTransferFormValid()
        {
            if (string.IsNullOrEmpty(transferToUserName?.Trim()) || 
                string.IsNullOrEmpty(transferAmount?.Trim()) || 
                string.IsNullOrEmpty(transferPassword?.Trim()))
            {
                return false;
            }
            
            if (!double.TryParse(transferAmount, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double amount) || amount <= 0)
            {
                return false;
            }
            
            if (amount > (AccountStatus?.AccountBalance ?? 0))
            {
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// The promotion open and close methods below only toggle their modal flag and re-render.
        /// </summary>
        private void OpenAliyunPromotionModal()
        {
            showAliyunPromotionModal = true;
            StateHasChanged();
        }

        private void CloseAliyunPromotionModal()
        {
            showAliyunPromotionModal = false;
            StateHasChanged();
        }

        private void OpenCloud115PromotionModal()
        {
            showCloud115PromotionModal = true;
            StateHasChanged();
        }

        private void CloseCloud115PromotionModal()
        {
            showCloud115PromotionModal = false;
            StateHasChanged();
        }

        /// <summary>
        /// Callback for a finished promotion purchase. Both promotion modals are closed before the
        /// refresh, so neither stays open over the updated status.
        /// </summary>
        private async Task OnPromotionPurchaseCompleted()
        {
            // Close promotion modals after successful purchase
            showAliyunPromotionModal = false;
            showCloud115PromotionModal = false;
            
            // Refresh account status to show new plans
            await RefreshAccountStatus();
            
            Console.WriteLine("[INFO] Membership: Promotion purchase completed, refreshed account status");
        }

        /// <summary>
        /// Final step of a transfer, reached from the confirmation modal. Each check below sets
        /// transferMessage and returns before the busy flag is set, so no request is sent with an
        /// empty field, an unparsable or non-positive amount, or more than the last loaded balance.
        /// </summary>
        private async Task PerformTransferBalance()
        {
            if (string.IsNullOrEmpty(transferToUserName) || 
                string.IsNullOrEmpty(transferAmount) || 
                string.IsNullOrEmpty(transferPassword))
            {
                transferMessage = Localizer["pleaseEnterAllRequiredFields"];
                transferSuccess = false;
                StateHasChanged();
                return;
            }

            if (!double.TryParse(transferAmount, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double amount) || amount <= 0)
            {
                transferMessage = Localizer["pleaseEnterValidAmount"];
                transferSuccess = false;
                StateHasChanged();
                return;
            }

            if (amount > (AccountStatus?.AccountBalance ?? 0))
            {
                transferMessage = Localizer["insufficientBalance"];
                transferSuccess = false;
                StateHasChanged();
                return;
            }

            isProcessingTransfer = true;
            transferMessage = "";
            StateHasChanged();

            try
            {
                // Set JWT token for authenticated gRPC call
                var token = await AuthenticationService.GetTokenAsync();
                if (!string.IsNullOrEmpty(token))
                {
                    CloudDriveService.SetJwtToken(token);
                }
                
                // Nothing from this call is inspected; the transfer is treated as successful
                // unless it throws.
                await CloudDriveService.TransferBalanceAsync(
                    transferToUserName, amount, transferPassword);
                
                // N2 formats the amount with two decimals and group separators in the current
                // culture, so 1234.5 becomes 1,234.50 in an English culture.
                transferMessage = Localizer["balanceTransferredSuccessfully", amount.ToString("N2"), transferToUserName];
                transferSuccess = true;
                
                // Clear confirmation message since transfer was successful
                confirmTransferMessage = "";
                confirmTransferSuccess = false;
                
                // Close confirmation modal
                showTransferConfirmModal = false;
                
                // Close the transfer modal
                showTransferBalanceModal = false;
                
                // Clear form
                transferToUserName = "";
                transferAmount = "";
                transferPassword = "";
                
                // Refresh account status to show updated balance
                await RefreshAccountStatus();
            }
            catch (Exception ex)
            {
                // Both modals stay as they were on failure. The error is written to the
                // confirmation message and to the page message so it is visible wherever the user
                // is.
                Console.WriteLine($"[ERROR] Membership: Failed to transfer balance: {ex.Message}");
                // Set error message on both the confirmation modal (if visible) and main page
                confirmTransferMessage = ex.Message;
                confirmTransferSuccess = false;
                transferMessage = ex.Message;
                transferSuccess = false;
            }
            finally
            {
                isProcessingTransfer = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Maps each balance-log operation to an icon class. Any value other than Deposit or Refund
        /// falls back to a question mark.
        /// </summary>
        private string GetBalanceOperationIcon(BalanceLog.Types.BalancceChangeOperation operation)
        {
            return operation switch
            {
                BalanceLog.Types.BalancceChangeOperation.Deposit => "fa-plus-circle",
                BalanceLog.Types.BalancceChangeOperation.Refund => "fa-undo",
                _ => "fa-question-circle"
            };
        }

        /// <summary>
        /// CSS badge class for the same operations, with unknown as the fallback.
        /// </summary>
        private string GetOperationBadgeClass(BalanceLog.Types.BalancceChangeOperation operation)
        {
            return operation switch
            {
                BalanceLog.Types.BalancceChangeOperation.Deposit => "deposit",
                BalanceLog.Types.BalancceChangeOperation.Refund => "refund",
                _ => "unknown"
            };
        }

        /// <summary>
        /// Localized label for the same operations; unlisted values use the Unknown resource.
        /// </summary>
        private string GetBalanceOperationText(BalanceLog.Types.BalancceChangeOperation operation)
        {
            return operation switch
            {
                BalanceLog.Types.BalancceChangeOperation.Deposit => Localizer["deposit"],
                BalanceLog.Types.BalancceChangeOperation.Refund => Localizer["refund"],
                _ => Localizer["Unknown"]
            };
        }
        
        /// <summary>
        /// The event can be raised outside the component's render context, so the re-render goes
        /// through InvokeAsync. The returned task is not awaited.
        /// </summary>
        private void OnAccountStatusUpdated(AccountStatusResult updatedStatus)
        {
            AccountStatus = updatedStatus;
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Case-insensitive substring match, checked in order. "Premium Pro" gives premium because
        /// premium is tested first, "Professional" gives pro, and a missing status, plan or name
        /// gives free.
        /// </summary>
        private string GetMembershipClass()
        {
            if (AccountStatus?.AccountPlan?.PlanName == null) return "free";
            
            var planName = AccountStatus.AccountPlan.PlanName.ToLower();
            return planName switch
            {
                var name when name.Contains("premium") => "premium",
                var name when name.Contains("pro") => "pro", 
                _ => "free"
            };
        }

        /// <summary>
        /// TimeSpan.Days truncates toward zero, so 7 days and 23 hours counts as 7 and gets
        /// warning, while 8 days gets none. Dates already past give zero or negative days and are
        /// also marked warning.
        /// </summary>
        private string GetExpirationClass(Timestamp endTime)
        {
            if (endTime == null) return "";
            
            var expirationDate = endTime.ToDateTime();
            var daysUntilExpiry = (expirationDate - DateTime.UtcNow).Days;
            
            return daysUntilExpiry <= 7 ? "warning" : "";
        }

        /// <summary>
        /// Checks the primary plan and then the second plan. A plan counts only if it has not
        /// expired and ends within the next week, so a plan without EndTime never makes this true.
        /// </summary>
        private bool HasExpiringPlan()
        {
            if (AccountStatus?.AccountPlan != null && IsPlanValid(AccountStatus.AccountPlan))
            {
                if (IsPlanExpiring(AccountStatus.AccountPlan.EndTime))
                    return true;
            }
            
            if (AccountStatus?.SecondPlan != null && IsPlanValid(AccountStatus.SecondPlan))
            {
                if (IsPlanExpiring(AccountStatus.SecondPlan.EndTime))
                    return true;
            }
            
            return false;
        }


        /// <summary>
        /// A null plan or a plan without EndTime counts as valid forever. Otherwise the plan is
        /// valid until its end time passes in UTC.
        /// </summary>
        private bool IsPlanValid(AccountPlan plan)
        {
            if (plan?.EndTime == null) return true; // No expiration means lifetime
            return plan.EndTime.ToDateTime() > DateTime.UtcNow;
        }

        /// <summary>
        /// Because Days truncates, a plan ending in 7.9 days gives 7 and counts. One that ended
        /// half a day ago gives 0 and also counts, which is why HasExpiringPlan checks IsPlanValid
        /// first.
        /// </summary>
        private bool IsPlanExpiring(Timestamp endTime)
        {
            if (endTime == null) return false;
            var expirationDate = endTime.ToDateTime();
            var daysUntilExpiry = (expirationDate - DateTime.UtcNow).Days;
            return daysUntilExpiry <= 7 && daysUntilExpiry >= 0; // Only expiring within 7 days and still valid
        }

        /// <summary>
        /// Returns at most two plans, primary first, without expired ones. An empty list means
        /// neither plan is current.
        /// </summary>
        private List<AccountPlan> GetValidPlans()
        {
            var validPlans = new List<AccountPlan>();
            
            if (AccountStatus?.AccountPlan != null && IsPlanValid(AccountStatus.AccountPlan))
            {
                validPlans.Add(AccountStatus.AccountPlan);
            }
            
            if (AccountStatus?.SecondPlan != null && IsPlanValid(AccountStatus.SecondPlan))
            {
                validPlans.Add(AccountStatus.SecondPlan);
            }
            
            return validPlans;
        }

        private bool HasMultipleValidPlans()
        {
            return GetValidPlans().Count > 1;
        }
        
        /// <summary>
        /// Normalizes a plan's Font Awesome class. Blank text, or text without fa- anywhere,
        /// becomes "fas fa-star". Text already starting with fas, far, fab or fa-solid is kept.
        /// Anything else gets "fas " prepended, so "fa-cloud" becomes "fas fa-cloud" and "fa
        /// fa-cloud" becomes "fas fa fa-cloud".
        /// </summary>
        private string GetPlanIcon(CloudDrivePlan plan)
        {
            // A null plan or a null icon both end up null here and take the blank-text fallback.
            var icon = plan?.FontAwesomeIcon?.Trim();
            if (string.IsNullOrWhiteSpace(icon))
            {
                return "fas fa-star";
            }
            else if (!icon.Contains("fa-"))
            {
                // If it doesn't contain fa- anywhere, default to star
                return "fas fa-star";
            }
            
            // If it starts with fa- or contains fa- but doesn't have prefix class, prepend fas
            if (!icon.StartsWith("fas ") && !icon.StartsWith("far ") && 
                !icon.StartsWith("fab ") && !icon.StartsWith("fa-solid "))
            {
                // Both branches prepend the same prefix, so starting with fa- makes no difference
                // to the result.
                if (icon.StartsWith("fa-"))
                {
                    icon = "fas " + icon;
                }
                else
                {
                    // If it contains fa- but does not start with it, still prefix with fas
                    icon = "fas " + icon;
                }
            }
            
            return icon;
        }

        /// <summary>
        /// Names are lower-cased before matching, so MAX_BACKUPS and max_backups get the same icon.
        /// A null or unlisted name gets a check mark.
        /// </summary>
        private string GetFeatureIcon(string roleName)
        {
            return roleName?.ToLower() switch
            {
                "max_cloud_apis" => "fa-cloud",
                "max_local_mounts" => "fa-hdd",
                "enable_fast_transfer" => "fa-rocket",
                "enable_file_notify" => "fa-bell",
                "enable_process_blacklist" => "fa-shield-alt",
                "max_backups" => "fa-backup",
                "enable_global_rate_limit" => "fa-tachometer-alt",
                "enable_dir_cache_persistence" => "fa-database",
                "enable_file_encryption" => "fa-lock",
                "enable_dav_user_management" => "fa-users-cog",
                _ => "fa-check"
            };
        }

        /// <summary>
        /// For the three max_* roles, 0 means no limit and is shown as Unlimited.
        /// file_encryption_max_size_kb is rendered by FormatFileSize, and every other role shows
        /// the raw number, as does a null name.
        /// </summary>
        private string FormatFeatureValue(string roleName, int value)
        {
            return roleName?.ToLower() switch
            {
                "max_cloud_apis" => value == 0 ? Localizer["Unlimited"] : value.ToString(),
                "max_local_mounts" => value == 0 ? Localizer["Unlimited"] : value.ToString(),
                "max_backups" => value == 0 ? Localizer["Unlimited"] : value.ToString(),
                "file_encryption_max_size_kb" => FormatFileSize(value),
                _ => value.ToString()
            };
        }

        /// <summary>
        /// Integer division rounds down: 1536 KB shows 1 MB, 1048575 KB shows 1023 MB and 3145728
        /// KB shows 3 GB. Zero is treated as no limit.
        /// </summary>
        private string FormatFileSize(int sizeKb)
        {
            if (sizeKb == 0) return Localizer["Unlimited"];
            if (sizeKb < 1024) return $"{sizeKb} KB";
            if (sizeKb < 1024 * 1024) return $"{sizeKb / 1024} MB";
            return $"{sizeKb / (1024 * 1024)} GB";
        }

        /// <summary>
        /// Selecting a plan restarts the purchase flow. Payment options and payment info from an
        /// earlier attempt are dropped, and the coupon state is cleared because ApplyCoupon checks
        /// a coupon against one plan id.
        /// </summary>
        private void SelectPlan(CloudDrivePlan plan)
        {
            selectedPlan = plan;
            showPaymentPanel = true;
            showPaymentOptions = false;
            paymentClicked = false;
            paymentInfo = null;
            // Reset coupon code when plan changes
            couponCode = "";
            couponMessage = "";
            couponDiscount = 0;
            couponDescription = "";
            Console.WriteLine($"[INFO] Membership: Selected plan: {plan.Name}");
            StateHasChanged();
        }

        /// <summary>
        /// The server check takes both the plan id and the code, so a missing plan also stops here.
        /// It shows the same enter-a-coupon message.
        /// </summary>
        private async Task ApplyCoupon()
        {
            if (string.IsNullOrEmpty(couponCode) || selectedPlan == null)
            {
                couponMessage = Localizer["PleaseEnterACouponCode"];
                couponSuccess = false;
                StateHasChanged();
                return;
            }

            isProcessingCoupon = true;
            couponMessage = "";
            StateHasChanged();

            try
            {
                var token = await AuthenticationService.GetTokenAsync();
                if (!string.IsNullOrEmpty(token))
                {
                    CloudDriveService.SetJwtToken(token);
                }
                
                var response = await CloudDriveService.CheckCouponCodeAsync(selectedPlan.Id, couponCode);
                couponDescription = response.CouponDescription;
                // couponDiscount feeds GetOrderTotal, so the shown total drops as soon as a coupon
                // is accepted.
                couponDiscount = response.CouponDiscountAmount;
                couponMessage = Localizer["CouponAppliedSuccessfully", couponDiscount.ToString("N2")];
                couponSuccess = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Membership: Failed to check coupon code: {ex.Message}");
                couponMessage = Localizer["InvalidCouponCodeOrExpired"];
                couponSuccess = false;
                // Resetting the discount on failure keeps a previously accepted coupon from still
                // lowering the total.
                couponDiscount = 0;
            }
            finally
            {
                isProcessingCoupon = false;
                StateHasChanged();
            }
        }
        
        private async Task CheckCouponCode()
        {
            // This method is now replaced by ApplyCoupon() for real-time discount display
            await ApplyCoupon();
        }

        /// <summary>
        /// Estimated amount due: the plan price minus the whole account balance minus the coupon
        /// discount. For example, price 30, balance 10 and discount 5 give 15, while price 30 and
        /// balance 40 give 0. With no selected plan the total is 0.
        /// </summary>
        private double GetOrderTotal()
        {
            if (selectedPlan == null) return 0;
            
            var planPrice = selectedPlan.Price;
            var creditsUsed = AccountStatus?.AccountBalance ?? 0;
            var discountAmount = couponDiscount;
            
            var total = planPrice - creditsUsed - discountAmount;
            return Math.Max(0, total); // Order total should not go below 0
        }

        /// <summary>
        /// Sends the same JoinPlanRequest as InitiatePayment but has no payment branch. Success
        /// closes the panel and refreshes; any other outcome is only logged and the panel stays
        /// open.
        /// </summary>
        private async Task JoinPlanForFree()
        {
            if (selectedPlan == null) return;
            
            isProcessingPlan = true;
            StateHasChanged();
            
            try
            {
                var token = await AuthenticationService.GetTokenAsync();
                if (!string.IsNullOrEmpty(token))
                {
                    CloudDriveService.SetJwtToken(token);
                }
                
                // The null-coalescing keeps a null couponCode away from the generated protobuf
                // setter, which rejects null strings.
                var request = new JoinPlanRequest
                {
                    PlanId = selectedPlan.Id,
                    CouponCode = couponCode ?? ""
                };
                
                var response = await CloudDriveService.JoinPlanAsync(request);
                
                if (response.Success)
                {
                    // Plan activated successfully
                    showPaymentPanel = false;
                    await RefreshAccountStatus();
                    Console.WriteLine("[INFO] Membership: Plan activated successfully");
                }
                else
                {
                    Console.WriteLine("[ERROR] Membership: Failed to activate plan");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Membership: Failed to join plan: {ex.Message}");
            }
            finally
            {
                isProcessingPlan = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Starts a purchase, and the server answers in one of three ways. Success means the plan
        /// was activated directly. A PaymentInfo is stored for PayWithAlipay and switches the panel
        /// to payment options. A response with neither is only logged.
        /// </summary>
        private async Task InitiatePayment()
        {
            if (selectedPlan == null) return;
            
            isProcessingPlan = true;
            StateHasChanged();
            
            try
            {
                var token = await AuthenticationService.GetTokenAsync();
                if (!string.IsNullOrEmpty(token))
                {
                    CloudDriveService.SetJwtToken(token);
                }
                
                var request = new JoinPlanRequest
                {
                    PlanId = selectedPlan.Id,
                    CouponCode = couponCode ?? ""
                };
                
                var response = await CloudDriveService.JoinPlanAsync(request);
                
                if (response.Success)
                {
                    // Free plan or sufficient credits - activated successfully
                    showPaymentPanel = false;
                    await RefreshAccountStatus();
                    Console.WriteLine("[INFO] Membership: Plan activated successfully");
                }
                else if (response.PaymentInfo != null)
                {
                    // Payment required - show payment options
                    paymentInfo = response.PaymentInfo;
                    showPaymentOptions = true;
                    Console.WriteLine("[INFO] Membership: Payment required, showing payment options");
                }
                else
                {
                    Console.WriteLine("[ERROR] Membership: Payment required but no payment info received");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Membership: Failed to initiate payment: {ex.Message}");
            }
            finally
            {
                isProcessingPlan = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Builds the Alipay checkout address from the stored PaymentInfo and opens it in a new
        /// browser tab. The path is the base without a trailing slash, then the user id, the plan
        /// id, the literal alipay and the device flag. For example, user 12 and plan 3 in a narrow
        /// window give base/12/3/alipay/True, since a bool formats as True or False.
        /// </summary>
        private async Task PayWithAlipay()
        {
            if (paymentInfo == null) return;
            
            isProcessingAlipay = true;
            StateHasChanged();
            
            try
            {
                // The PaymentInfo.payment_methods["alipay"] already contains the complete base URL
                // We need to add, to indicate if the user is using a mobile device or not
                
                if (!paymentInfo.PaymentMethods.ContainsKey("alipay"))
                {
                    // Both early returns still pass through finally, so the busy flag is cleared.
                    Console.WriteLine("[ERROR] Membership: Alipay payment method not available");
                    return;
                }
                
                string baseUrl = paymentInfo.PaymentMethods["alipay"];
                if (string.IsNullOrEmpty(baseUrl))
                {
                    Console.WriteLine("[ERROR] Membership: Alipay base URL is empty");
                    return;
                }
                
                // get window width, when greater than 768, indicate the user is using a desktop, add "false" as a parameter when open the checkout page, else add "true" as a parameter 
                var width = await JSRuntime.InvokeAsync<int>("eval", "window.innerWidth");
                // A width of exactly 768 pixels counts as mobile.
                var isMobile = width <= 768;

                // Append the user id, the plan id and the device flag to the base URL
                string paymentUrl = $"{baseUrl.TrimEnd('/')}/{paymentInfo.UserId}/{paymentInfo.PlanId}/alipay/{isMobile}";
                
                // Query parameters are added only when a coupon was typed on this page, and the
                // value sent is the coupon returned in PaymentInfo. machine_id and check_code are
                // appended only inside this branch, so without a coupon the address has no query
                // string at all.
                if (!string.IsNullOrEmpty(couponCode)) {
                    paymentUrl = paymentUrl + "?coupon_code=" + paymentInfo.CouponCode;

                    if (!string.IsNullOrEmpty(paymentInfo.MachineId)) {
                        paymentUrl = paymentUrl + "&machine_id=" + paymentInfo.MachineId;
                    }

                    if (!string.IsNullOrEmpty(paymentInfo.CheckCode)) {
                        paymentUrl = paymentUrl + "&check_code=" + paymentInfo.CheckCode;
                    }
                }
                
                Console.WriteLine($"[INFO] Membership: Opening Alipay payment URL: {paymentUrl}");
                
                // Open Alipay payment URL in new window
                await JSRuntime.InvokeVoidAsync("open", paymentUrl, "_blank");
                
                // Set only once the tab has opened without an exception, marking that checkout was
                // started.
                paymentClicked = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Membership: Failed to open Alipay payment: {ex.Message}");
            }
            finally
            {
                isProcessingAlipay = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Clears the whole purchase flow, including the selected plan, before refreshing. Whether
        /// the payment went through only shows up in the reloaded account status.
        /// </summary>
        private async Task PaymentCompleted()
        {
            // Called when user clicks "Check Payment Status" - refresh account status to check if payment went through
            showPaymentPanel = false;
            showPaymentOptions = false;
            paymentClicked = false;
            paymentInfo = null;
            selectedPlan = null;
            
            await RefreshAccountStatus();
            Console.WriteLine("[INFO] Membership: Payment completed, refreshing account status");
        }

        private async Task ProcessPayment()
        {
            // Start the payment process
            await InitiatePayment();
        }

        /// <summary>
        /// Only logs the click; no navigation or modal change happens here.
        /// </summary>
        private void GoAliyunPromotion()
        {
            Console.WriteLine("[INFO] Membership: Aliyun promotion clicked");
        }

        private void Go115Promotion()
        {
            Console.WriteLine("[INFO] Membership: 115 promotion clicked");
        }

        /// <summary>
        /// Resets the purchase flow and the coupon code, message and discount, so GetOrderTotal
        /// returns 0 until a plan is selected again.
        /// </summary>
        private void CancelPayment()
        {
            showPaymentPanel = false;
            showPaymentOptions = false;
            paymentClicked = false;
            paymentInfo = null;
            selectedPlan = null;
            couponCode = "";
            couponMessage = "";
            couponDiscount = 0;
            StateHasChanged();
        }

        /// <summary>
        /// Asks the server for a referral code, shows it in a modal, and then refreshes the status
        /// so PartnerReferralCode, which CopyReferralCode reads, reflects it. On failure the user
        /// sees nothing beyond the busy flag clearing.
        /// </summary>
        private async Task GetReferralCode()
        {
            isProcessingReferral = true;
            StateHasChanged();
            
            try
            {
                var token = await AuthenticationService.GetTokenAsync();
                if (!string.IsNullOrEmpty(token))
                {
                    CloudDriveService.SetJwtToken(token);
                }
                
                var response = await CloudDriveService.GetReferralCodeAsync();
                Console.WriteLine($"[INFO] Membership: Generated referral code: {response.Value}");
                
                // Store the generated referral code and show modal
                generatedReferralCode = response.Value;
                showReferralModal = true;
                
                // Refresh account status to show updated referral code
                await RefreshAccountStatus();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Membership: Failed to get referral code: {ex.Message}");
            }
            finally
            {
                isProcessingReferral = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Clearing the code makes CopyGeneratedReferralCode do nothing until a new code is
        /// fetched.
        /// </summary>
        private void CloseReferralModal()
        {
            showReferralModal = false;
            generatedReferralCode = "";
            StateHasChanged();
        }

        /// <summary>
        /// Same copyToClipboard function as CopyReferralCode, but for the freshly generated code in
        /// the modal.
        /// </summary>
        private async Task CopyGeneratedReferralCode()
        {
            if (!string.IsNullOrEmpty(generatedReferralCode))
            {
                try
                {
                    await JSRuntime.InvokeVoidAsync("copyToClipboard", generatedReferralCode);
                    Console.WriteLine("[INFO] Membership: Generated referral code copied to clipboard");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] Membership: Failed to copy generated referral code: {ex.Message}");
                }
            }
        }

        private void NavigateToProfile()
        {
            Navigation.NavigateTo("/profile");
        }

        private void NavigateToSettings()
        {
            Navigation.NavigateTo("/settings");
        }
        
        /// <summary>
        /// Looks up the max_cloud_apis role by exact, case-sensitive name, unlike
        /// FormatFeatureValue, which lower-cases first. A missing role or a role whose HasValue is
        /// false also shows Unlimited. A value of 3 shows "3".
        /// </summary>
        private string GetMaxCloudAccounts()
        {
            var maxCloudRole = AccountStatus?.AccountRoles?.FirstOrDefault(r => r.RoleName == "max_cloud_apis");
            if (maxCloudRole == null || !maxCloudRole.HasValue || maxCloudRole.Value == 0)
            {
                return Localizer["Unlimited"]; // 0 means unlimited
            }
            return maxCloudRole.Value.ToString();
        }
    }
}
