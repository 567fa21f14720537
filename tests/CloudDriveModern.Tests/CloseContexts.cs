using System.Reflection;
using Xunit.Sdk;

[assembly: CloudDriveModern.Tests.CloseContexts]

namespace CloudDriveModern.Tests;

/// <summary>
/// After each test, closes the browser contexts it opened, so that the apps of earlier tests stop
/// running (and holding memory) while the next ones run.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class CloseContextsAttribute : BeforeAfterTestAttribute
{
    public override void After(MethodInfo methodUnderTest)
    {
        foreach (var context in AppFixture.Current?.Browser?.Contexts.ToArray() ?? [])
            context.CloseAsync().GetAwaiter().GetResult();
    }
}
