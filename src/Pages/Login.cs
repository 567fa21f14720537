/*
 * Drives a login page that moves between sign-in, registration and a two-step password reset,
 * choosing the form with currentForm and resetStep. On first render, OnInitializedAsync reads the
 * query string, sends an already authenticated user to the dashboard unless the visit is a
 * third-party callback, and then loads system info, the remembered username and the stored
 * rate-limit counters. HandleLogin checks the input and the rate limit, then calls
 * AuthenticateWithServer; a failure that mentions a second factor switches the page into TOTP mode
 * instead of counting as a failed attempt. On success the token goes to AuthService and
 * CloudDriveService, the username is kept or cleared according to rememberMe, the counters are
 * reset, and the page navigates away. Login attempt counts and times live in browser localStorage,
 * so they carry over reloads of the page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using CloudDriveModern.Services;
using CloudDriveModern.Resources;
using CloudDriveModern.Shared;
using CloudDriveSrv.Protos;
using Microsoft.Extensions.Localization;
using System.Web;

namespace CloudDriveModern.Pages
{
    public partial class Login : ComponentBase
    {
        /// <summary>
        /// Injected by the framework, so each of these is set before OnInitializedAsync runs; the
        /// null! initialisers only keep the compiler from warning about them.
        /// </summary>
        [Inject] private ServerManagerService ServerManager { get; set; } = null!;
        [Inject] private AuthenticationService AuthService { get; set; } = null!;
        [Inject] private CloudDriveService CloudDriveService { get; set; } = null!;
        [Inject] private ViewService ViewService { get; set; } = null!;
        [Inject] private NavigationManager Navigation { get; set; } = null!;
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

        [Inject] private IStringLocalizer<SharedResources> Localizer { get; set; } = null!;

        /// <summary>
        /// Stays false until LoadSystemInfo finishes, whether it succeeds or fails, and while it is
        /// false GetSubtitleText shows the generic loading text.
        /// </summary>
        private bool systemInfoLoaded = false;

        /// <summary>
        /// Starts as an empty instance, so IsLogin and UserName can be read before LoadSystemInfo
        /// has replaced it.
        /// </summary>
        private CloudDriveSystemInfo systemInfo = new();
        private string username = "";
        private string password = "";
        /// <summary>
        /// Sent to AuthService.SetTokenAsync with the token, and also decides whether the username
        /// is saved to or removed from localStorage after a successful login.
        /// </summary>
        private bool rememberMe = true;
        private bool syncDataToCloud = true; // 默认同步到云端

        // 2FA 相关状态
        private string totpCode = "";

        // 表单切换状态
        private LoginForm currentForm = LoginForm.Login;
        private string registerEmail = "";
        private string registerPassword = "";
        private string confirmPassword = "";

        // 忘记密码表单状态
        private ResetStep resetStep = ResetStep.RequestCode;
        private string resetEmail = "";
        private string resetCode = "";
        private string newPassword = "";
        private string confirmNewPassword = "";

        // UI 状态
        private bool showPassword = false;
        /// <summary>
        /// Once true, HandleLogin demands a TOTP code, and the next AuthenticateWithServer call
        /// goes through the 2FA login or token path. It is cleared by a successful login or by
        /// OnCredentialsChanged.
        /// </summary>
        private bool requires2FA = false;
        private ElementReference totpCodeInput; // TOTP输入框引用

        private bool showRegisterPassword = false;
        private bool showConfirmPassword = false;
        private bool showNewPassword = false;
        private bool showConfirmNewPassword = false;
        /// <summary>
        /// Set around each server call; HandleRegister and HandleResetAccount keep it true through
        /// their two-second success delay, because their finally blocks run only after that delay.
        /// </summary>
        private bool isLoading = false;
        private string errorMessage = "";
        private string successMessage = "";

        // 三方登录状态
        private string selectedThirdPartyProvider = "";

        // 速率限制
        private int loginAttempts = 0;
        /// <summary>
        /// Holds the value loaded from localStorage when the page starts and is set to UTC in
        /// TrackLoginAttempt. IsRateLimited reads the stored copy instead of this field.
        /// </summary>
        private DateTime? lastLoginAttempt = null;

        /// <summary>
        /// Selects which form is rendered and which subtitle GetSubtitleText returns.
        /// </summary>
        private enum LoginForm
        {
            Login,
            Register,
            ForgotPassword
        }

        /// <summary>
        /// Sequences the forgot-password flow: RequestCode until HandleSendResetCode succeeds, then
        /// EnterCode for HandleResetAccount.
        /// </summary>
        private enum ResetStep
        {
            RequestCode,
            EnterCode
        }

        /// <summary>
        /// Result shape shared by AuthenticateWithServer and AuthenticateWith2FA. On success in
        /// these methods, RefreshToken is always empty and Username is the name the user typed.
        /// </summary>
        private class AuthenticationResult
        {
            public bool Success { get; set; }
            public string? Token { get; set; }
            public string? RefreshToken { get; set; }
            public string? Username { get; set; }
            public DateTime ExpiresAt { get; set; }
            public string? ErrorMessage { get; set; }
        }

        /// <summary>
        /// Runs once when the component is created, and its order matters: the authentication check
        /// comes first so that a signed-in user leaves before any server or storage calls are made.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            var uri = new Uri(Navigation.Uri);
            var queryParams = HttpUtility.ParseQueryString(uri.Query);
            // A visit counts as a third-party callback if third_party_login is exactly "true", or
            // if an auth_type parameter is present with any value, including an empty one.
            bool isThirdPartyLoginCallback = queryParams["third_party_login"] == "true" ||
                                              queryParams["auth_type"] != null;

            // 检查是否有 OAuth 错误（如 redirect_uri 不匹配）
            var oauthError = queryParams["oauth_error"];
            // Shows the OAuth error, then replaces the current history entry with the bare login
            // path without reloading. The message survives because the component state is kept.
            if (!string.IsNullOrEmpty(oauthError))
            {
                errorMessage = oauthError;
                // 清除 URL 中的错误参数
                Navigation.NavigateTo("/login", forceLoad: false, replace: true);
            }

            Console.WriteLine($"[Login] OnInitializedAsync - isThirdPartyLoginCallback: {isThirdPartyLoginCallback}");
            Console.WriteLine($"[Login] URL: {Navigation.Uri}");

            // 只有在不是第三方登录回调时才检查是否已登录
            if (!isThirdPartyLoginCallback)
            {
                // Skipped on callbacks, so a third-party flow that has just stored its token is
                // not sent to the dashboard before the page can react to it.
                var isAuthenticated = await AuthService.IsAuthenticatedAsync();
                if (isAuthenticated)
                {
                    // Already authenticated, redirect to dashboard
                    ViewService.NavigateToDashboard();
                    return;
                }
            }

            // 加载系统信息
            await LoadSystemInfo();

            // 加载记住的凭据
            await LoadRememberedCredentials();

            // 加载速率限制数据
            loginAttempts = await GetLoginAttempts();
            // Both rate-limit values are read back from localStorage, so earlier failed attempts
            // made before a reload still count.
            lastLoginAttempt = await GetLastLoginAttempt();
        }

        /// <summary>
        /// Connection problems never block the page: the exception is caught, the form is still
        /// shown, and the message goes to errorMessage rather than being thrown.
        /// </summary>
        private async Task LoadSystemInfo()
        {
            try
            {
                // Try to get system info from server, but don't require server connection
                systemInfo = await CloudDriveService.GetSystemInfoAsync();

                // 标记系统信息已加载
                systemInfoLoaded = true;

                // Refresh the UI if already logged in to CloudFS
                if (systemInfo.IsLogin && !string.IsNullOrEmpty(systemInfo.UserName))
                {
                    // User is already logged in to CloudFS
                    StateHasChanged(); // Update UI with the username hint
                }
            }
            catch (Exception ex)
            {
                // Don't show error for system info loading - user might not have server connection yet
                Console.WriteLine($"[ERROR] Failed to load system info: {ex.Message}");

                // 即使加载失败也要显示登录界面
                systemInfoLoaded = true;

                // Show a helpful message instead of error
                errorMessage = $"Failed to connect to CloudDrive service: {ex.Message}";
            }
        }

        /// <summary>
        /// Before system info is loaded the subtitle is a fixed string. After that, the login form
        /// greets an already connected CloudFS user by name with a format argument, and the other
        /// forms use their own resource keys.
        /// </summary>
        private string GetSubtitleText()
        {
            // 如果系统信息还没加载完成，显示通用消息
            if (!systemInfoLoaded)
            {
                return "Loading...";
            }

            return currentForm switch
            {
                LoginForm.Login => systemInfo.IsLogin
                    ? Localizer["WelcomeBackCompleteAuth", systemInfo.UserName]
                    : Localizer["PleaseLoginToCloudDriveFirst"],
                LoginForm.Register => Localizer["CreateANewCloudDriveAccount"],
                LoginForm.ForgotPassword => Localizer["ResetYourAccountPassword"],
                _ => "Welcome to CloudDrive"
            };
        }

        /// <summary>
        /// When the service reports a logged-in user, the placeholder shows only a masked form of
        /// that name, built by MaskUsername.
        /// </summary>
        private string GetUsernamePlaceholder()
        {
            // Use localized placeholder instead of exposing personal info
            if (systemInfo.IsLogin && !string.IsNullOrEmpty(systemInfo.UserName))
            {
                return Localizer["Complete username (hint: {0})", MaskUsername(systemInfo.UserName)];
            }
            return Localizer["EnterUsername"];
        }

        /// <summary>
        /// Keeps the first two and last two characters, so "alexander" becomes "al***er". Names of
        /// four characters or fewer are returned unchanged, and null becomes an empty string.
        /// </summary>
        private string MaskUsername(string username)
        {
            if (string.IsNullOrEmpty(username) || username.Length <= 4)
                return username ?? "";

            // Show first 2 and last 2 characters, mask the middle
            return username.Substring(0, 2) + "***" + username.Substring(username.Length - 2);
        }

        private void TogglePasswordVisibility()
        {
            showPassword = !showPassword;
        }

        private void ToggleRegisterPasswordVisibility()
        {
            showRegisterPassword = !showRegisterPassword;
        }

        private void ToggleConfirmPasswordVisibility()
        {
            showConfirmPassword = !showConfirmPassword;
        }

        private void ToggleNewPasswordVisibility()
        {
            showNewPassword = !showNewPassword;
        }

        private void ToggleConfirmNewPasswordVisibility()
        {
            showConfirmNewPassword = !showConfirmNewPassword;
        }

        /// <summary>
        /// Leaving 2FA mode when the credentials change means the next submit starts over with a
        /// plain login, rather than pairing a TOTP code with a different username or password.
        /// </summary>
        private void OnCredentialsChanged()
        {
            // 当用户修改用户名或密码时，重置2FA状态
            if (requires2FA)
            {
                requires2FA = false;
                totpCode = "";
                errorMessage = "";
            }
        }

        /// <summary>
        /// 延迟聚焦TOTP输入框，确保DOM已更新
        /// </summary>
        private async Task FocusTotpInput()
        {
            try
            {
                // 等待DOM更新和渲染完成
                await Task.Delay(100);
                // The optional chaining makes this a no-op when no element with id totpCode exists
                // yet. The 100 ms wait beforehand gives the render that adds the field a chance to
                // finish.
                await JSRuntime.InvokeVoidAsync("eval", "document.getElementById('totpCode')?.focus()");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Failed to focus TOTP input: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns to the sign-in form without clearing username, which lets the register and reset
        /// handlers pre-fill it just before they call this method.
        /// </summary>
        private void ShowLoginForm()
        {
            currentForm = LoginForm.Login;
            resetStep = ResetStep.RequestCode; // Reset to step 1 when going back to login
            ClearMessages();
        }

        /// <summary>
        /// Clears all register fields each time, so an earlier attempt never carries over into a
        /// new one.
        /// </summary>
        private void ShowRegisterForm()
        {
            currentForm = LoginForm.Register;
            ClearMessages();
            ClearRegisterForm();
        }

        /// <summary>
        /// Always restarts at the code-request step with blank fields, even if an earlier reset was
        /// left at the code-entry step.
        /// </summary>
        private void ShowForgotPasswordForm()
        {
            currentForm = LoginForm.ForgotPassword;
            resetStep = ResetStep.RequestCode; // Start with step 1
            ClearMessages();
            ClearResetForm();
        }

        private void ClearMessages()
        {
            errorMessage = "";
            successMessage = "";
        }

        private void ClearRegisterForm()
        {
            registerEmail = "";
            registerPassword = "";
            confirmPassword = "";
        }

        private void ClearResetForm()
        {
            resetEmail = "";
            resetCode = "";
            newPassword = "";
            confirmNewPassword = "";
        }

        /// <summary>
        /// Checks run in this order: empty fields, then the rate limit, then a missing TOTP code.
        /// None of these early returns counts as a failed attempt.
        /// </summary>
        private async Task HandleLogin()
        {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                errorMessage = Localizer["PleaseEnterUsernameAndPassword"];
                return;
            }

            // Checked before the TOTP shortcut, so a blocked user cannot get around the limit by
            // switching into 2FA mode.
            if (await IsRateLimited())
            {
                errorMessage = Localizer["TooManyLoginAttempts"];
                return;
            }

            // 如果需要2FA但未输入验证码，确保输入框获得焦点
            if (requires2FA && string.IsNullOrWhiteSpace(totpCode))
            {
                // A second submit with an empty code only moves focus to the TOTP field; no
                // request is sent and no error is shown.
                await FocusTotpInput();
                return; // 不显示错误，只是聚焦
            }

            // Clearing messages here means the error from the previous attempt disappears as soon
            // as a new request starts.
            isLoading = true;
            ClearMessages();

            try
            {
                // Always authenticate with server if not already logged in
                try
                {
                    // AuthenticateWithServer turns its own exceptions into a failed result, so the
                    // catch below mostly sees errors from the token storage and navigation steps
                    // that follow.
                    var loginResult = await AuthenticateWithServer();
                    // Only a first-stage failure whose message contains "2FA", "two-factor" or
                    // "authentication code" (a case-sensitive match) switches into 2FA mode. That
                    // path returns before TrackLoginAttempt, so asking for the code is not counted
                    // as a failed attempt.
                    if (!requires2FA && loginResult.Success == false)
                    {
                        // Check if the error message indicates 2FA is required
                        if (loginResult.ErrorMessage?.Contains("2FA") == true ||
                            loginResult.ErrorMessage?.Contains("two-factor") == true ||
                            loginResult.ErrorMessage?.Contains("authentication code") == true)
                        {
                            // Show 2FA input field
                            requires2FA = true;
                            errorMessage = ""; // Clear error message for 2FA requirement

                            // Reset loading state and update UI
                            isLoading = false;
                            // Re-render first so the TOTP input exists in the DOM before
                            // FocusTotpInput tries to find it.
                            StateHasChanged();

                            // 自动聚焦到TOTP输入框
                            await FocusTotpInput();
                            return;
                        }
                    }


                    // A success result without a token still continues below: credentials are
                    // remembered, counters reset and the page navigates to the dashboard.
                    if (loginResult.Success)
                    {
                        // Store authentication token locally
                        if (!string.IsNullOrEmpty(loginResult.Token))
                        {

                            // The token goes both to AuthService, which persists it according to
                            // rememberMe, and to CloudDriveService, so gRPC calls made right after
                            // navigation can use it.
                            await AuthService.SetTokenAsync(loginResult.Token, rememberMe);

                            // Also update CloudDriveService to use the token
                            CloudDriveService.SetJwtToken(loginResult.Token);

                            var storedToken = await AuthService.GetTokenAsync();
                        }




                        // Save or clear remembered credentials based on user selection
                        if (rememberMe)
                        {
                            // Only the username is written (see SaveRememberedCredentials);
                            // unticking the box removes any name saved earlier.
                            await SaveRememberedCredentials();
                        }
                        else
                        {
                            await ClearRememberedCredentials();
                        }

                        // 登录成功，重置速率限制并更新UI
                        await ResetLoginAttempts();

                        // 重置2FA状态
                        requires2FA = false;
                        totpCode = "";


                        // 给 JWT 拦截器时间处理新 token，然后再导航
                        await Task.Delay(100);
                        // 2FA state has already been cleared, so returning to this page later
                        // starts at the plain login form.
                        ViewService.NavigateToDashboard();
                    }
                    else
                    {
                        // Each failed attempt, including a wrong TOTP code while in 2FA mode,
                        // increments the persisted counter that IsRateLimited checks.
                        await TrackLoginAttempt();
                        errorMessage = loginResult.ErrorMessage ?? Localizer["InvalidUsernameOrPassword"];
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions count as failed attempts too, and the exception message is
                    // appended to the localized prefix.
                    await TrackLoginAttempt();
                    errorMessage = Localizer["LoginError"] + ": " + ex.Message;
                    Console.WriteLine($"Login error: {ex}");
                }
            }
            finally
            {
                // Runs on every exit from the try block, including the 2FA early return, which
                // already set this to false itself.
                isLoading = false;
            }
        }

        /// <summary>
        /// Validation needs a non-blank email and password and an exact, case-sensitive match with
        /// the confirmation field before any server call is made.
        /// </summary>
        private async Task HandleRegister()
        {
            if (string.IsNullOrWhiteSpace(registerEmail) || string.IsNullOrWhiteSpace(registerPassword))
            {
                errorMessage = Localizer["PleaseEnterEmailAndPassword"];
                return;
            }

            // The confirmation is compared only after both main fields are known to be non-blank.
            if (registerPassword != confirmPassword)
            {
                errorMessage = Localizer["PasswordsDoNotMatch"];
                return;
            }

            isLoading = true;
            ClearMessages();

            try
            {
                // Call registration API
                var result = await CloudDriveService.RegisterAsync(registerEmail, registerPassword);

                // On failure the server's message is preferred, falling back to a localized
                // default.
                if (result.Success)
                {
                    successMessage = Localizer["AccountCreatedSuccessfully"];
                    // ShowLoginForm clears successMessage right after this delay, so the
                    // confirmation is visible for about two seconds only.
                    await Task.Delay(2000); // Show success message

                    // Pre-fill login form with registered credentials
                    username = registerEmail;
                    // The new account's email becomes the login username; the password must be
                    // typed again.
                    ShowLoginForm();
                }
                else
                {
                    errorMessage = result.ErrorMessage ?? Localizer["RegistrationFailed"];
                }
            }
            catch (Exception ex)
            {
                errorMessage = Localizer["RegistrationError", ex.Message];
                Console.WriteLine($"Register error: {ex}");
            }
            finally
            {
                isLoading = false;
            }
        }

        /// <summary>
        /// First reset step: if the server reports success the page moves to code entry, otherwise
        /// it stays on this step with an error.
        /// </summary>
        private async Task HandleSendResetCode()
        {
            if (string.IsNullOrWhiteSpace(resetEmail))
            {
                errorMessage = Localizer["PleaseEnterYourEmailAddress"];
                return;
            }

            isLoading = true;
            ClearMessages();

            try
            {
                // Call API to send reset code
                var success = await CloudDriveService.SendResetAccountEmailAsync(resetEmail);

                // The service returns a plain bool, so no server detail is available for the
                // failure message.
                if (success)
                {
                    successMessage = Localizer["Reset code sent to your email. Please check your mailbox (including junk folder)."];
                    // The email is kept in resetEmail so HandleResetAccount can later pre-fill the
                    // username with it.
                    resetStep = ResetStep.EnterCode;
                }
                else
                {
                    errorMessage = Localizer["Failed to send reset code. Please check your email address and try again."];
                }
            }
            catch (Exception ex)
            {
                errorMessage = Localizer["Reset code error: {0}", ex.Message];
                Console.WriteLine($"Send reset code error: {ex}");
            }
            finally
            {
                isLoading = false;
            }
        }

        /// <summary>
        /// Second reset step: the server call takes only the code and the new password, while
        /// resetEmail is used just to fill in the username afterwards.
        /// </summary>
        private async Task HandleResetAccount()
        {
            if (string.IsNullOrWhiteSpace(resetCode) || string.IsNullOrWhiteSpace(newPassword))
            {
                errorMessage = Localizer["Please enter reset code and new password."];
                return;
            }

            if (newPassword != confirmNewPassword)
            {
                errorMessage = Localizer["New passwords do not match."];
                return;
            }

            isLoading = true;
            ClearMessages();

            try
            {
                // Call API to reset account with reset code
                var success = await CloudDriveService.ResetAccountAsync(resetCode, newPassword);

                // As with registration, success waits two seconds and then switches forms, which
                // clears the message.
                if (success)
                {
                    successMessage = Localizer["Account reset successfully! Please login with your new password."];
                    await Task.Delay(2000); // Show success message

                    // Pre-fill login form
                    username = resetEmail;
                    syncDataToCloud = true; // Use cloud data since we reset via email
                    ShowLoginForm();
                }
                else
                {
                    errorMessage = Localizer["Failed to reset account. Please check your reset code and try again."];
                }
            }
            catch (Exception ex)
            {
                errorMessage = Localizer["Reset account error: {0}", ex.Message];
                Console.WriteLine($"Reset account error: {ex}");
            }
            finally
            {
                isLoading = false;
            }
        }

        /// <summary>
        /// Three paths: if CloudFS is not logged in and no TOTP code is given, it logs in and then
        /// fetches a token; if a code is given, it returns the 2FA login token directly; if CloudFS
        /// is already logged in, it only fetches a token. Exceptions become failure results rather
        /// than being thrown.
        /// </summary>
        private async Task<AuthenticationResult> AuthenticateWithServer()
        {
            // systemInfo.IsLogin reflects the state loaded when the page started and is not
            // refreshed here after a successful server login.
            try
            {
                Console.WriteLine($"[DEBUG] Starting GRPC authentication with server");

                // First, ensure we're logged in to the CloudFS server
                if (!systemInfo.IsLogin)
                {
                    Console.WriteLine($"[DEBUG] Server not logged in, attempting server login");

                    // Try login without 2FA first, to check if 2FA is required
                    if (string.IsNullOrWhiteSpace(totpCode))
                    {
                        // On success this path falls through to GetTokenAsync below, with a null
                        // TOTP argument.
                        var serverLoginResult = await CloudDriveService.LoginAsync(username, password, syncDataToCloud);
                        if (!serverLoginResult.Success)
                        {
                            Console.WriteLine($"[DEBUG] Server login failed: {serverLoginResult.ErrorMessage}");
                            return new AuthenticationResult
                            {
                                Success = false,
                                ErrorMessage = serverLoginResult.ErrorMessage ?? Localizer["InvalidUsernameOrPassword"]
                            };
                        }
                    }
                    else
                    {
                        // Use 2FA login when TOTP code is provided
                        Console.WriteLine($"[DEBUG] Using LoginWith2FA for server authentication");
                        // This path returns right away with the 2FA login token and skips
                        // GetTokenAsync.
                        var serverLoginResult2FA = await CloudDriveService.LoginWith2FAAsync(username, password, totpCode, syncDataToCloud);
                        if (!serverLoginResult2FA.Success)
                        {
                            return new AuthenticationResult
                            {
                                Success = false,
                                ErrorMessage = serverLoginResult2FA.ErrorMessage ?? Localizer["Invalid2FACode"]
                            };
                        }

                        // Convert 2FA login result to authentication result
                        return new AuthenticationResult
                        {
                            Success = true,
                            Token = serverLoginResult2FA.Token,
                            RefreshToken = "", // CloudDrive doesn't use refresh tokens in this implementation
                            Username = username,
                            ExpiresAt = serverLoginResult2FA.Expiration?.ToDateTime() ?? DateTime.Now.AddHours(24)
                        };
                    }
                }
                else
                {
                    Console.WriteLine($"[DEBUG] Server already logged in to CloudFS");
                }

                // Get JWT token for GRPC calls
                Console.WriteLine($"[DEBUG] Getting token, requires2FA: {requires2FA}, totpCode length: {totpCode?.Length ?? 0}");
                // Whitespace-only codes are sent as null, so the token request is made without a
                // second factor in that case.
                var tokenResult = await CloudDriveService.GetTokenAsync(username, password,
                    string.IsNullOrWhiteSpace(totpCode) ? null : totpCode);
                Console.WriteLine($"[DEBUG] Token result: Success={tokenResult.Success}, Error={tokenResult.ErrorMessage}");

                // The service's error text is passed on unchanged, which lets HandleLogin search
                // it for the 2FA keywords.
                if (!tokenResult.Success)
                {
                    Console.WriteLine($"[DEBUG] Token retrieval failed: {tokenResult.ErrorMessage}");
                    return new AuthenticationResult
                    {
                        Success = false,
                        ErrorMessage = tokenResult.ErrorMessage ?? Localizer["FailedToGetToken"]
                    };
                }

                // When the server gives no expiration, the expiry defaults to 24 hours from now in
                // local time.
                return new AuthenticationResult
                {
                    Success = true,
                    Token = tokenResult.Token,
                    RefreshToken = "", // CloudDrive doesn't use refresh tokens in this implementation
                    Username = username,
                    ExpiresAt = tokenResult.Expiration?.ToDateTime() ?? DateTime.Now.AddHours(24)
                };
            }
            catch (Exception ex)
            {
                // The message is built from the exception text, and HandleLogin tests it for 2FA
                // keywords just like a server error.
                Console.WriteLine($"[ERROR] GRPC authentication error: {ex.Message}");
                return new AuthenticationResult
                {
                    Success = false,
                    ErrorMessage = $"Authentication failed: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Performs only the 2FA login call and maps its result to AuthenticationResult in the same
        /// way as the code-provided branch of AuthenticateWithServer.
        /// </summary>
        private async Task<AuthenticationResult> AuthenticateWith2FA()
        {
            try
            {
                var loginResult2FA = await CloudDriveService.LoginWith2FAAsync(username, password, totpCode, syncDataToCloud);
                if (!loginResult2FA.Success)
                {
                    Console.WriteLine($"[DEBUG] 2FA authentication failed: {loginResult2FA.ErrorMessage}");
                    return new AuthenticationResult
                    {
                        Success = false,
                        ErrorMessage = loginResult2FA.ErrorMessage ?? Localizer["Invalid2FACode"]
                    };
                }

                return new AuthenticationResult
                {
                    Success = true,
                    Token = loginResult2FA.Token,
                    RefreshToken = "",
                    Username = username,
                    ExpiresAt = loginResult2FA.Expiration?.ToDateTime() ?? DateTime.Now.AddHours(24)
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] 2FA authentication error: {ex.Message}");
                return new AuthenticationResult
                {
                    Success = false,
                    ErrorMessage = $"2FA authentication failed: {ex.Message}"
                };
            }
        }




        // 速率限制方法
        private async Task<bool> IsRateLimited()
        {
            // Reads the stored count rather than the in-memory field, so the limit holds across
            // reloads and across open tabs that share the same storage.
            var attempts = await GetLoginAttempts();
            const int MAX_ATTEMPTS = 10;

            // 只有在达到最大尝试次数且距上次尝试不足2分钟时才限制
            if (attempts >= MAX_ATTEMPTS)
            {
                // With no stored time, or one that does not parse, the user is never blocked,
                // whatever the count.
                var lastAttempt = await GetLastLoginAttempt();
                if (lastAttempt.HasValue)
                {
                    // DateTime.TryParse turns the stored round-trip UTC string into local time,
                    // and ToUniversalTime converts it back before subtracting.
                    var timeSinceLastAttempt = DateTime.UtcNow.Subtract(lastAttempt.Value.ToUniversalTime());
                    // 只有在2分钟内才限制
                    if (timeSinceLastAttempt.TotalMinutes < 2)
                    {
                        // Example: the 10th failure at 12:00 blocks attempts until 12:02. An
                        // attempt at 12:03 is allowed, but if it fails the count becomes 11 and a
                        // new two-minute window starts, because the count only drops on success.
                        return true;
                    }
                }
            }
            return false;
        }

        private async Task TrackLoginAttempt()
        {
            // The in-memory counter is loaded from storage on each page load in OnInitializedAsync.
            // The stored value is always overwritten from this in-memory count, never added to the
            // old stored value.
            loginAttempts++;
            // Stored in round-trip "O" format below, so GetLastLoginAttempt can parse it back with
            // the UTC offset intact.
            lastLoginAttempt = DateTime.UtcNow;

            // 将登录尝试记录存储在浏览器本地存储中
            await JSRuntime.InvokeVoidAsync("localStorage.setItem", "loginAttempts", loginAttempts.ToString());
            await JSRuntime.InvokeVoidAsync("localStorage.setItem", "lastLoginAttempt", lastLoginAttempt.Value.ToString("O"));
        }

        /// <summary>
        /// A missing key (null), a non-numeric value or any JS interop failure all give 0.
        /// </summary>
        private async Task<int> GetLoginAttempts()
        {
            try
            {
                var stored = await JSRuntime.InvokeAsync<string>("localStorage.getItem", "loginAttempts");
                // int.TryParse returns false for null, so a missing key gives zero attempts.
                return int.TryParse(stored, out var attempts) ? attempts : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// A missing or unparseable value, or an interop error, gives null, and IsRateLimited
        /// treats that as not blocked.
        /// </summary>
        private async Task<DateTime?> GetLastLoginAttempt()
        {
            try
            {
                var stored = await JSRuntime.InvokeAsync<string>("localStorage.getItem", "lastLoginAttempt");
                return DateTime.TryParse(stored, out var attempt) ? attempt : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// This runs after a successful login. Stored counts otherwise carry over a reload.
        /// </summary>
        private async Task ResetLoginAttempts()
        {
            loginAttempts = 0;
            lastLoginAttempt = null;
            await JSRuntime.InvokeVoidAsync("localStorage.removeItem", "loginAttempts");
            await JSRuntime.InvokeVoidAsync("localStorage.removeItem", "lastLoginAttempt");
        }

        /// <summary>
        /// Only the username is restored. When none is stored, rememberMe keeps its field default.
        /// </summary>
        private async Task LoadRememberedCredentials()
        {
            try
            {
                var savedUsername = await JSRuntime.InvokeAsync<string>("localStorage.getItem", "rememberedUsername");

                if (!string.IsNullOrEmpty(savedUsername))
                {
                    username = savedUsername;
                    // Ticks the box again, so the name is kept on the next successful login unless
                    // the user unticks it.
                    rememberMe = true;
                }
            }
            catch
            {
                // Ignore errors when loading remembered credentials
            }
        }

        /// <summary>
        /// Storage failures are swallowed, so a login still completes even if localStorage is not
        /// available.
        /// </summary>
        private async Task SaveRememberedCredentials()
        {
            try
            {
                await JSRuntime.InvokeVoidAsync("localStorage.setItem", "rememberedUsername", username);
                // Don't save password for security - user must enter it each time
            }
            catch
            {
                // Ignore errors when saving credentials
            }
        }

        /// <summary>
        /// Called after a login without rememberMe; errors are ignored just as in
        /// SaveRememberedCredentials.
        /// </summary>
        private async Task ClearRememberedCredentials()
        {
            try
            {
                await JSRuntime.InvokeVoidAsync("localStorage.removeItem", "rememberedUsername");
            }
            catch
            {
                // Ignore errors when clearing credentials
            }
        }

        // 三方登录相关方法
        private void StartThirdPartyLogin(string provider)
        {
            // Re-renders right away so the page can react to the newly chosen provider key.
            selectedThirdPartyProvider = provider;
            StateHasChanged();
        }

        // 获取三方云盘的ClientId
        private string GetThirdPartyClientId(string provider)
        {
                // Maps a provider key to a fixed client id string; any key not listed gives an
                // empty string.
                return provider switch
            {
                "xunlei" => "YOUR_XUNLEI_CLIENT_ID",
                "123pan" => "YOUR_123PAN_CLIENT_ID",
                "cloud115open" => "YOUR_115_CLIENT_ID",
                "aliyundriveopen" => "YOUR_ALIYUNDRIVE_CLIENT_ID",
                "baidupan" => "YOUR_BAIDUPAN_CLIENT_ID",
                "googledrive" => "YOUR_GOOGLE_DRIVE_CLIENT_ID",
                "onedrive" => "YOUR_ONEDRIVE_CLIENT_ID",
                _ => ""
                };
        }

        // 获取三方云盘的RedirectUri
        private string GetThirdPartyRedirectUri(string provider)
        {
                // Same keys as GetThirdPartyClientId; a key not listed gives an empty redirect
                // URI.
                return provider switch
            {
                "xunlei" => "https://redirectxunlei.relay-one.example/redirect_xunlei",
                "123pan" => "https://redirect123pan.relay-one.example/redirect_pan123",
                "cloud115open" => "https://redirect115.relay-one.example",
                "aliyundriveopen" => "https://aliredirect.relay-one.example",
                "baidupan" => "https://baiduredirect.relay-one.example/redirect_baidupan",
                "googledrive" => "https://redirect.relay-two.example/redirect_google_drive",
                "onedrive" => "https://redirect.relay-one.example/redirect_onedrive_common",
                _ => ""
                };
        }

        /// <summary>
        /// Any exception during the wait or the navigation is caught and shown as an error instead
        /// of escaping to the caller.
        /// </summary>
        private async Task OnThirdPartyLoginSuccess()
        {
            Console.WriteLine("[Login] OnThirdPartyLoginSuccess called");
            try
            {
                // 显示成功消息
                successMessage = Localizer["LoginSuccessful"];
                StateHasChanged();
                Console.WriteLine("[Login] Showing success message, waiting 500ms");

                // Give user time to see the success message, then navigate
                await Task.Delay(500);
                Console.WriteLine("[Login] Navigating to dashboard with force reload");
                // 使用强制刷新导航，确保 AuthenticationState 被重新初始化
                Navigation.NavigateTo("/", forceLoad: true);
                Console.WriteLine("[Login] Navigation completed");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Login] Error in OnThirdPartyLoginSuccess: {ex.Message}");
                errorMessage = $"Third-party login error: {ex.Message}";
                StateHasChanged();
            }
        }

        /// <summary>
        /// Returns a Task so it can serve as an async error callback; it only shows the message and
        /// re-renders.
        /// </summary>
        private async Task OnThirdPartyLoginError(string error)
        {
            errorMessage = error;
            StateHasChanged();
            // Completes synchronously, because no awaited work precedes it.
            await Task.CompletedTask;
        }
    }
}
