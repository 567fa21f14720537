global using global::Microsoft.AspNetCore.Components;
global using global::Microsoft.AspNetCore.Components.Forms;
global using global::Microsoft.AspNetCore.Components.Routing;
global using global::Microsoft.AspNetCore.Components.Web;
global using global::Microsoft.JSInterop;
global using global::CloudDriveModern.Services;
global using CloudDriveModern.Models;
global using CloudDriveModern.Components;

namespace CloudDriveModern;

/// <summary>
/// This is an empty placeholder type. The useful content of the file is the global using directives
/// above it, which apply across the whole project.
/// </summary>
public partial class _Imports
{
}
