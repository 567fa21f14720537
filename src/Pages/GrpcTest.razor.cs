/*
 * Backs a Blazor diagnostic page that calls the injected CloudDriveService and writes each outcome
 * into one shared text log. One handler checks the connection and then requests system info; the
 * other attempts a login with the bound username and password. Each handler sets isLoading and
 * re-renders before awaiting, then clears the flag in finally.
 */
using Microsoft.AspNetCore.Components;
using CloudDriveModern.Services;
using Microsoft.AspNetCore.Components.Web;

namespace CloudDriveModern.Pages;

public partial class GrpcTest : ComponentBase
{
    [Inject] private CloudDriveService CloudDriveService { get; set; } = null!;
    
    private string testResults = "Click 'Test GRPC Connection' to start testing...";
    private bool isLoading = false;
    private string username = "";
    private string password = "";

    private async Task TestConnectionAsync()
    {
        isLoading = true;
        // Assigning rather than appending clears earlier output, whereas the login test appends to
        // whatever is already shown.
        testResults = "Testing GRPC connection...\n";
        StateHasChanged();

        try
        {
            // Test basic injection first
            testResults += "✓ CloudDriveService injected successfully\n";
            
            // Now test GRPC connection
            testResults += "Testing basic GRPC connection...\n";
            var result = await CloudDriveService.TestConnectionAsync();
            
            // A false result does not stop the run, so GetSystemInfo is still attempted
            // afterwards.
            testResults += result ? "✓ GRPC connection successful!\n" : "✗ GRPC connection failed\n";
            
            // Test getting system info
            testResults += "Testing GetSystemInfo...\n";
            var systemInfo = await CloudDriveService.GetSystemInfoAsync();
            testResults += $"✓ System Info received: UserName='{systemInfo.UserName}'\n";
        }
        catch (Exception ex)
        {
            // Errors are caught and written into the log instead of being rethrown, with only one
            // level of inner exception shown.
            testResults += $"✗ Error: {ex.Message}\n";
            testResults += $"✗ Type: {ex.GetType().Name}\n";
            if (ex.InnerException != null)
            {
                testResults += $"✗ Inner: {ex.InnerException.Message}\n";
            }
        }
        finally
        {
            isLoading = false;
            StateHasChanged();
        }
    }
    
    private async Task TestLoginAsync()
    {
        isLoading = true;
        testResults += $"\nTesting login with username: {username}\n";
        StateHasChanged();

        try
        {
            var result = await CloudDriveService.LoginAsync(username, password, false);
            // ErrorMessage is printed whether or not Success is true.
            testResults += $"Login result: Success={result.Success}, Message='{result.ErrorMessage}'\n";
        }
        catch (Exception ex)
        {
            testResults += $"✗ Login error: {ex.Message}\n";
        }
        finally
        {
            isLoading = false;
            StateHasChanged();
        }
    }
}
