/*
 * Renders a confirmation dialog that lists the files and folders about to be deleted and, when
 * confirmed, deletes them through CloudDriveService. The parent controls visibility with the
 * IsVisible parameter. OnParametersSet copies it into a private flag and resets the dialog each
 * time it opens, while CloseModal clears the flag and reports false back through IsVisibleChanged.
 * ConfirmDelete removes cloud-root entries one at a time, then sends the remaining paths in a
 * single batch call, permanent or normal depending on the checkbox, and tells the parent through
 * OnFilesDeleted only when the final result succeeds.
 */
using CloudDriveModern.Services;
using CloudDriveModern.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace CloudDriveModern.Shared
{
    public class DeleteConfirmationModal : ComponentBase
    {
        /// <summary>
        /// Added as a valueless attribute on every element built here so scoped styles match them;
        /// the same attribute is also written literally inside each raw markup string, so the two
        /// must be changed together.
        /// </summary>
        private const string ScopeId = "b-1qnmnf0fsk";

        [Inject]
        private IStringLocalizer<SharedResources> Localizer { get; set; } = null!;

        [Inject]
        private CloudDriveService CloudDriveService { get; set; } = null!;

        /// <summary>
        /// Local copy of IsVisible, so the dialog can hide itself at once in CloseModal without
        /// waiting for the parent to pass the new value back down.
        /// </summary>
        private bool isVisible;
        /// <summary>
        /// Bound to the checkbox; it also switches the confirm button's label and makes backdrop
        /// clicks stop closing the dialog.
        /// </summary>
        private bool deletePermanently;
        /// <summary>
        /// True while ConfirmDelete is awaiting the service. It disables both footer buttons, swaps
        /// the trash icon for a spinner and blocks re-entry into ConfirmDelete.
        /// </summary>
        private bool isProcessing;
        /// <summary>
        /// Shown in a danger alert when not empty; it is cleared at the start of each attempt and
        /// whenever the dialog reopens.
        /// </summary>
        private string errorMessage = string.Empty;

        [Parameter]
        public bool IsVisible { get; set; }

        [Parameter]
        public EventCallback<bool> IsVisibleChanged { get; set; }

        [Parameter]
        public List<FileItem>? FilesToDelete { get; set; }

        /// <summary>
        /// When false, the permanent-delete checkbox is not rendered, so deletePermanently stays at
        /// the false set by ResetModal.
        /// </summary>
        [Parameter]
        public bool CanDeletePermanently { get; set; }

        [Parameter]
        public EventCallback OnFilesDeleted { get; set; }

        /// <summary>
        /// Sequence numbers must stay fixed for each source position so the renderer can compare
        /// renders; each branch of a conditional has its own numbers, and the loop reuses 60–78 for
        /// every item. Any new element needs numbers not used elsewhere.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "modal fade " + (isVisible ? "show" : ""));
            builder.AddAttribute(2, "id", "deleteConfirmationModal");
            builder.AddAttribute(3, "tabindex", "-1");
            builder.AddAttribute(4, "style", "display: " + (isVisible ? "block" : "none"));
            builder.AddAttribute(5, "aria-hidden", !isVisible);
            // A click anywhere on the outer overlay goes to OnBackdropClick; the inner dialog
            // stops that click from propagating, so only clicks outside the dialog box reach this
            // handler.
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBackdropClick));
            builder.AddAttribute(7, ScopeId);

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "modal-dialog modal-dialog-centered");
            // Stops clicks inside the dialog, including those on its buttons, from reaching the
            // overlay's onclick handler and closing the dialog.
            builder.AddEventStopPropagationAttribute(10, "onclick", true);
            builder.AddAttribute(11, ScopeId);

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "modal-content");
            builder.AddAttribute(14, ScopeId);

            // Header
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "modal-header");
            builder.AddAttribute(17, ScopeId);
            builder.OpenElement(18, "h5");
            builder.AddAttribute(19, "class", "modal-title");
            builder.AddAttribute(20, ScopeId);
            builder.AddMarkupContent(21, "<i class=\"fas fa-exclamation-triangle me-2 text-warning\" b-1qnmnf0fsk></i>");
            builder.AddContent(22, Localizer["ConfirmDeletion"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n                ");
            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "type", "button");
            builder.AddAttribute(26, "class", "btn-close");
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
            builder.AddAttribute(28, "aria-label", "Close");
            builder.AddAttribute(29, ScopeId);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n            ");

            // Body
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "modal-body");
            builder.AddAttribute(33, ScopeId);

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "alert alert-warning d-flex align-items-center");
            builder.AddAttribute(36, "role", "alert");
            builder.AddAttribute(37, ScopeId);
            builder.AddMarkupContent(38, "<i class=\"fas fa-exclamation-triangle me-2\" b-1qnmnf0fsk></i>\n                    ");
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, ScopeId);
            // Only a count of exactly one uses the single-file text; every other count, including
            // 0 for a null list, goes to the formatted multiple-files text.
            if (FilesToDelete?.Count == 1)
            {
                builder.OpenElement(41, "span");
                builder.AddAttribute(42, ScopeId);
                builder.AddContent(43, Localizer["SingleFileDeleteWarning"].Value);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(44, "span");
                builder.AddAttribute(45, ScopeId);
                // The count is passed as the first format argument to the localized template, so
                // that template has to contain a matching placeholder.
                builder.AddContent(46, string.Format(Localizer["MultipleFilesDeleteWarning"].Value, FilesToDelete?.Count ?? 0));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(47, "\n\n                ");

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "files-to-delete");
            builder.AddAttribute(50, ScopeId);
            builder.OpenElement(51, "h6");
            builder.AddAttribute(52, "class", "mb-3");
            builder.AddAttribute(53, ScopeId);
            builder.AddContent(54, Localizer["FilesToBeDeleted"].Value);
            builder.AddContent(55, ":");
            builder.CloseElement();
            builder.AddMarkupContent(56, "\n                    ");
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "file-list");
            builder.AddAttribute(59, ScopeId);
            if (FilesToDelete != null)
            {
                // At most ten rows are rendered, taken from the start of the list; for example, 13
                // items show the first 10 here and a "3 more" line below.
                foreach (var file in FilesToDelete.Take(10))
                {
                    builder.OpenElement(60, "div");
                    builder.AddAttribute(61, "class", "file-item");
                    builder.AddAttribute(62, ScopeId);
                    builder.OpenElement(63, "i");
                    builder.AddAttribute(64, "class", GetFileIcon(file) + " me-2");
                    builder.AddAttribute(65, ScopeId);
                    builder.CloseElement();
                    builder.AddMarkupContent(66, "\n                                    ");
                    builder.OpenElement(67, "span");
                    builder.AddAttribute(68, "class", "file-name");
                    builder.AddAttribute(69, ScopeId);
                    builder.AddContent(70, file.Name);
                    builder.CloseElement();
                    // Folders get a badge instead of a size, so Size is only formatted for regular
                    // files.
                    if (file.IsDirectory)
                    {
                        builder.OpenElement(71, "span");
                        builder.AddAttribute(72, "class", "badge bg-secondary ms-2");
                        builder.AddAttribute(73, ScopeId);
                        builder.AddContent(74, Localizer["Folder"].Value);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(75, "span");
                        builder.AddAttribute(76, "class", "file-size ms-auto");
                        builder.AddAttribute(77, ScopeId);
                        builder.AddContent(78, FormatFileSize(file.Size));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                // The surplus count is Count minus 10, matching the Take(10) above, so these two
                // tens must change together.
                if (FilesToDelete.Count > 10)
                {
                    builder.OpenElement(79, "div");
                    builder.AddAttribute(80, "class", "more-files");
                    builder.AddAttribute(81, ScopeId);
                    builder.AddMarkupContent(82, "<i class=\"fas fa-ellipsis-h me-2\" b-1qnmnf0fsk></i>\n                                    ");
                    builder.OpenElement(83, "span");
                    builder.AddAttribute(84, ScopeId);
                    builder.AddContent(85, string.Format(Localizer["AndMoreFiles"].Value, FilesToDelete.Count - 10));
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();

            if (CanDeletePermanently)
            {
                builder.OpenElement(86, "div");
                builder.AddAttribute(87, "class", "delete-options mt-3");
                builder.AddAttribute(88, ScopeId);
                builder.OpenElement(89, "div");
                builder.AddAttribute(90, "class", "form-check");
                builder.AddAttribute(91, ScopeId);
                builder.OpenElement(92, "input");
                builder.AddAttribute(93, "class", "form-check-input");
                builder.AddAttribute(94, "type", "checkbox");
                builder.AddAttribute(95, "id", "deletePermanently");
                // Together with CreateBinder and SetUpdatesAttributeName, this forms a two-way
                // binding: the formatted bool sets checked, and the change event writes the new
                // value back into deletePermanently.
                builder.AddAttribute(96, "checked", BindConverter.FormatValue(deletePermanently, culture: null));
                builder.AddAttribute(97, "onchange", EventCallback.Factory.CreateBinder(this, value => { deletePermanently = value; }, deletePermanently, culture: null));
                // Tells the renderer that the onchange binder updates "checked", so it can keep
                // the DOM property in step with the field.
                builder.SetUpdatesAttributeName("checked");
                builder.AddAttribute(98, ScopeId);
                builder.CloseElement();
                builder.AddMarkupContent(99, "\n                            ");
                builder.OpenElement(100, "label");
                builder.AddAttribute(101, "class", "form-check-label");
                builder.AddAttribute(102, "for", "deletePermanently");
                builder.AddAttribute(103, ScopeId);
                builder.OpenElement(104, "strong");
                builder.AddAttribute(105, ScopeId);
                builder.AddContent(106, Localizer["DeletePermanently"].Value);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(107, "\n                            ");
                builder.OpenElement(108, "div");
                builder.AddAttribute(109, "class", "form-text");
                builder.AddAttribute(110, ScopeId);
                builder.AddContent(111, Localizer["DeletePermanentlyHelp"].Value);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            if (!string.IsNullOrEmpty(errorMessage))
            {
                builder.OpenElement(112, "div");
                builder.AddAttribute(113, "class", "alert alert-danger mt-3");
                builder.AddAttribute(114, "role", "alert");
                builder.AddAttribute(115, ScopeId);
                builder.AddMarkupContent(116, "<i class=\"fas fa-exclamation-circle me-2\" b-1qnmnf0fsk></i>");
                builder.AddContent(117, errorMessage);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(118, "\n            ");

            // Footer
            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "modal-footer");
            builder.AddAttribute(121, ScopeId);
            builder.OpenElement(122, "button");
            builder.AddAttribute(123, "type", "button");
            builder.AddAttribute(124, "class", "btn btn-secondary");
            builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
            // Both buttons are disabled during processing, so a delete cannot be cancelled halfway
            // through and cannot be started twice.
            builder.AddAttribute(126, "disabled", isProcessing);
            builder.AddAttribute(127, ScopeId);
            builder.AddContent(128, Localizer["Cancel"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(129, "\n                ");
            builder.OpenElement(130, "button");
            builder.AddAttribute(131, "type", "button");
            builder.AddAttribute(132, "class", "btn btn-danger");
            builder.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
            builder.AddAttribute(134, "disabled", isProcessing);
            builder.AddAttribute(135, ScopeId);
            if (isProcessing)
            {
                builder.AddMarkupContent(136, "<span class=\"spinner-border spinner-border-sm me-2\" role=\"status\" aria-hidden=\"true\" b-1qnmnf0fsk></span>");
            }
            else
            {
                builder.AddMarkupContent(137, "<i class=\"fas fa-trash me-2\" b-1qnmnf0fsk></i>");
            }
            if (deletePermanently)
            {
                builder.AddContent(138, Localizer["DeletePermanently"].Value);
            }
            else
            {
                builder.AddContent(139, Localizer["Delete"].Value);
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The backdrop is a sibling placed after the outer modal div and exists only while the
            // dialog is visible.
            if (isVisible)
            {
                builder.AddMarkupContent(140, "<div class=\"modal-backdrop fade show\" b-1qnmnf0fsk></div>");
            }
        }

        /// <summary>
        /// Acts only when the parameter differs from the local copy, so a re-render of the parent
        /// with an unchanged value keeps the current error text and checkbox state. A change from
        /// hidden to shown clears them.
        /// </summary>
        protected override void OnParametersSet()
        {
            if (isVisible != IsVisible)
            {
                isVisible = IsVisible;
                if (isVisible)
                {
                    // Reset states when modal opens
                    ResetModal();
                }
            }
        }

        private void ResetModal()
        {
            deletePermanently = false;
            errorMessage = string.Empty;
            isProcessing = false;
        }

        /// <summary>
        /// Returns early on a null or empty list, or while a previous call is still running. The
        /// dialog re-renders at the first await, which shows the spinner, and again once the call
        /// finishes.
        /// </summary>
        private async Task ConfirmDelete()
        {
            if (FilesToDelete == null || !FilesToDelete.Any() || isProcessing)
                return;

            isProcessing = true;
            errorMessage = string.Empty;

            try
            {
                // Cloud-root entries are removed by their CloudAPI name and user name rather than
                // deleted as paths, and deletePermanently does not apply to them.
                var cloudApis = FilesToDelete.Where(f => f.IsCloudRoot).ToList();
                var filePaths = FilesToDelete.Where(f => !f.IsCloudRoot).Select(f => f.FullPath).ToList();

                var operationResult = new CloudDriveSrv.Protos.FileOperationResult();

                foreach (var cloudApi in cloudApis)
                {
                    // Stops at the first failing removal. Removals that already succeeded are not
                    // undone, and the file batch below is not attempted.
                    operationResult = await CloudDriveService.RemoveCloudAPIAsync(cloudApi.CloudAPI.Name, cloudApi.CloudAPI.UserName);
                    if (!operationResult.Success)
                    {
                        // LocalizedString converts to string implicitly, so the localized fallback
                        // text is used when the service gives no message.
                        errorMessage = operationResult.ErrorMessage ?? Localizer["DeleteFailed"];
                        return;
                    }
                }

                // When there are no plain paths, operationResult still holds the last successful
                // cloud-root result, so the success branch below closes the dialog.
                if (filePaths.Count > 0)
                {
                    if (deletePermanently)
                    {
                        operationResult = await CloudDriveService.DeleteFilesPermanentlyAsync(filePaths);
                    }
                    else
                    {
                        operationResult = await CloudDriveService.DeleteFilesAsync(filePaths);
                    }
                }


                if (operationResult.Success)
                {
                    // Closes first, then notifies the parent, so the parent's refresh runs after
                    // it has already been told the dialog is hidden.
                    await CloseModal();
                    await OnFilesDeleted.InvokeAsync();
                }
                else
                {
                    errorMessage = operationResult.ErrorMessage ?? Localizer["DeleteFailed"];
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DEBUG] Exception deleting files: {ex.Message}");
                // The raw exception message is shown in the dialog, which stays open so the user
                // can retry or cancel.
                errorMessage = ex.Message;
            }
            finally
            {
                // Runs on every exit path, including the early return after a failed cloud-root
                // removal, so the buttons are always re-enabled.
                isProcessing = false;
            }
        }

        private async Task CloseModal()
        {
            // Cleared locally before notifying the parent, so the next render hides the dialog
            // even if the parent does not bind IsVisibleChanged.
            isVisible = false;
            await IsVisibleChanged.InvokeAsync(false);
        }

        private async Task OnBackdropClick()
        {
            // Only close if not processing and permanent deletion is not selected
            if (!deletePermanently && !isProcessing)
            {
                await CloseModal();
            }
        }

        private string GetFileIcon(FileItem file)
        {
            if (file.IsDirectory)
                return "fas fa-folder text-primary";

            // Only the last extension counts, so "a.tar.gz" gives ".gz"; a name with no extension
            // gives an empty string and falls through to the default icon.
            var extension = Path.GetExtension(file.Name).ToLower();

            return extension switch
            {
                ".pdf" => "fas fa-file-pdf text-danger",
                ".doc" or ".docx" => "fas fa-file-word text-primary",
                ".xls" or ".xlsx" => "fas fa-file-excel text-success",
                ".ppt" or ".pptx" => "fas fa-file-powerpoint text-warning",
                ".png" or ".jpg" or ".gif" or ".bmp" or ".jpeg" or ".webp" => "fas fa-file-image text-info",
                ".mp4" or ".mkv" or ".mov" or ".avi" or ".webm" => "fas fa-file-video text-purple",
                ".mp3" or ".m4a" or ".wav" or ".ogg" or ".flac" => "fas fa-file-audio text-success",
                ".zip" or ".rar" or ".tar" or ".7z" or ".gz" => "fas fa-file-archive text-warning",
                ".txt" or ".md" => "fas fa-file-alt text-secondary",
                ".css" or ".html" or ".json" or ".js" or ".ts" => "fas fa-file-code text-info",
                _ => "fas fa-file text-muted"
            };
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or the largest unit is reached, then
        /// prints up to two decimals. For example, 1536 gives 1.5, shown as "1.5 KB", and 1,234,567
        /// becomes about 1205.6 and then 1.177, shown as "1.18 MB".
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            if (bytes == 0) return "0 B";

            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            int order = 0;
            double size = bytes;

            // The order bound caps the unit at TB, so larger values simply show a bigger TB
            // number. Negative input never enters the loop and is printed in B.
            while (size >= 1024 && order < sizes.Length - 1)
            {
                order++;
                size /= 1024;
            }

            // The number is formatted with the current culture, so the decimal separator follows
            // the user's locale.
            return $"{size:0.##} {sizes[order]}";
        }
    }
}
