/*
 * Component code-behind with one optional Title parameter set by parent markup.
 */
using Microsoft.AspNetCore.Components;

namespace CloudDriveModern.Shared;

public partial class SurveyPrompt : ComponentBase
{
    [Parameter]
    public string? Title { get; set; }
}
