/*
 * Checks the app's own rules directly, without a browser: how StringComparisonService orders
 * names, how Program.IsConnectionError sorts exceptions into connection failures or not, and how
 * ViewService reads addresses and keeps its back history. ViewService runs on TestNavigation, a
 * NavigationManager whose navigation only rewrites Uri, so a test can read the address that a
 * navigation produced.
 */
using CloudDriveModern.Services;
using Grpc.Core;
using Microsoft.AspNetCore.Components;

namespace CloudDriveModern.Tests;

/// <summary>Rules of the app's own logic, called directly.</summary>
public class RuleTests
{
    [Fact]
    public void Names_sort_digits_then_latin_then_chinese_by_pinyin_with_whole_numbers()
    {
        // Worked order: digits by whole number, so 9 comes before 10; then Latin letters
        // regardless of case, with file2 before file10; then Chinese by pinyin, so 安装 (an) comes
        // before 中文 (zhong).
        var sorted = new StringComparisonService().SortStrings(["中文", "file10", "b", "安装", "file2", "A", "10", "9"]);
        Assert.Equal(["9", "10", "A", "b", "file2", "file10", "安装", "中文"], sorted);
    }

    [Fact]
    public void Descending_order_reverses_and_null_goes_last()
    {
        var service = new StringComparisonService();
        Assert.True(service.CompareStrings("a", "b", ascending: false) > 0);
        // Descending flips the result, so null, which sorts first when ascending, ends up last.
        Assert.True(service.CompareStrings(null, "a", ascending: false) > 0);
        Assert.True(service.CompareStrings(null, "a") < 0);
    }

    [Theory]
    [InlineData("TypeError: Failed to fetch", true)]
    [InlineData("Value cannot be null", false)]
    public void Connection_errors_are_told_by_their_message(string message, bool expected) =>
        Assert.Equal(expected, Program.IsConnectionError(new InvalidOperationException(message)));

    [Theory]
    [InlineData(StatusCode.Unavailable, true)]
    [InlineData(StatusCode.PermissionDenied, false)]
    public void Grpc_connection_errors_are_told_by_their_status(StatusCode code, bool expected) =>
        Assert.Equal(expected, Program.IsConnectionError(new RpcException(new Status(code, "x"))));

    [Fact]
    public void Http_request_failures_count_as_connection_errors_whatever_the_message() =>
        Assert.True(Program.IsConnectionError(new HttpRequestException("anything")));

    private sealed class TestNavigation : NavigationManager
    {
        /// <summary>
        /// NavigationManager needs its base and start address set before any navigation, and both
        /// are the same root here.
        /// </summary>
        public TestNavigation() => Initialize("http://app/", "http://app/");
        /// <summary>
        /// Only records the absolute target address: nothing is loaded and forceLoad is ignored.
        /// </summary>
        protected override void NavigateToCore(string uri, bool forceLoad) => Uri = ToAbsoluteUri(uri).ToString();
    }

    [Theory]
    [InlineData("http://app/?page=Settings", "settings", null)]
    [InlineData("http://app/?path=%2Fcloud%2Fdocs", "files", "/cloud/docs")]
    [InlineData("http://app/?page=files", "files", "/")]
    [InlineData("http://app/mounts", "mounts", null)]
    [InlineData("http://app/", "dashboard", null)]
    public async Task The_address_names_the_view(string url, string view, string? filesPath)
    {
        // Across these cases, the page parameter is matched regardless of case, a path alone means
        // files, page=files without a path defaults to "/", a path segment names the view, and the
        // bare root gives dashboard. LastFilesPath stays null for every view other than files.
        var service = new ViewService(new TestNavigation());
        await service.ParseUrlAndUpdateViewAsync(url);
        Assert.Equal(view, service.CurrentView);
        Assert.Equal(filesPath, service.LastFilesPath);
    }

    [Fact]
    public async Task Back_returns_through_the_views_and_skips_the_login()
    {
        var navigation = new TestNavigation();
        var service = new ViewService(navigation);
        await service.InitializeWithStartupPageAsync();
        service.NavigateToView("mounts");
        service.NavigateToFiles("/cloud", page: 2);
        // The path "/cloud" is escaped as %2F in the query, and the page number travels as p.
        Assert.EndsWith("?page=files&path=%2Fcloud&p=2", navigation.Uri);
        service.GoBack();
        Assert.Equal("mounts", service.CurrentView);
        // Going to the login clears the back history, and a view opened afterwards does not bring
        // it back.
        service.NavigateToLogin();
        Assert.False(service.CanGoBack);
        service.NavigateToView("devices");
        Assert.False(service.CanGoBack);
    }
}
