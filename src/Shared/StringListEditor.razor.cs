/*
 * Two-way editor for a comma-separated string shown as separate items. OnParametersSet splits
 * Value into the items list. Items are added on a comma, Enter, blur or a trailing comma in the
 * input, and removed through RemoveItem. Each change is rejoined in UpdateValue and pushed back
 * through ValueChanged. newItemInput holds the text being typed and is cleared after each add
 * attempt.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using CloudDriveModern.Resources;
using Microsoft.Extensions.Localization;

namespace CloudDriveModern.Shared;

public partial class StringListEditor : ComponentBase
{
    [Inject] 
    private IStringLocalizer<SharedResources> Localizer { get; set; } = null!;
    
    [Parameter] public string Value { get; set; } = "";
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public string Placeholder { get; set; } = "";
    [Parameter] public string EmptyMessage { get; set; } = "";
    
    [Parameter] public string HelpText { get; set; } = "";
    
    // 是否为迷你视图（最小高度）
    [Parameter] public bool MiniView { get; set; } = false;
    
    // 是否去掉开头的点（用于运维扩展名）
    [Parameter] public bool StripStartDots { get; set; } = false;

    private List<string> items = new();
    private string newItemInput = "";
    private ElementReference inputElement;
    private bool isAddingItem = false;
    private bool isFocused = false;

    protected override void OnParametersSet()
    {
        // Runs on every parameter pass, so the parent's Value replaces the local list each time;
        // text still being typed in newItemInput is kept.
        ParseValueToItems();
    }

    private void ParseValueToItems()
    {
        if (string.IsNullOrWhiteSpace(Value))
        {
            items.Clear();
            return;
        }

        // Example: " a, b,,a ,c" becomes ["a","b","c"]. Distinct here is case-sensitive, unlike
        // the ignore-case checks used when adding, so "A,a" from the parent keeps both.
        items = Value.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .Distinct()
                    .ToList();
    }

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        // The comma branch strips commas itself instead of calling AddCurrentInput; both branches
        // skip items already present, ignoring case.
        if (e.Key == "," || e.Key == "Enter")
        {
            if (e.Key == ",")
            {
                // 移除逗号并添加项目
                var inputWithoutComma = newItemInput.Replace(",", "").Trim();
                if (StripStartDots)
                {
                    // Example: ".txt" becomes "txt" and "..log" becomes "log"; a lone "." ends up
                    // empty and is skipped by the check below.
                    inputWithoutComma = inputWithoutComma.TrimStart('.');
                }
                
                if (!string.IsNullOrWhiteSpace(inputWithoutComma) && 
                    !items.Contains(inputWithoutComma, StringComparer.OrdinalIgnoreCase))
                {
                    items.Add(inputWithoutComma);
                    await UpdateValue();
                }
                // Cleared even when nothing was added because the text was blank or a duplicate.
                newItemInput = "";
                StateHasChanged();
            }
            else
            {
                // Enter键特殊处理
                await AddCurrentInput();
            }
        }
        else if (e.Key == "Backspace" && string.IsNullOrEmpty(newItemInput) && items.Any())
        {
            // 空输入时按退格删除最后一项
            await RemoveItem(items.Last());
        }
    }

    private async Task AddCurrentInput()
    {
        // Returns without clearing, so text made only of spaces stays in the input.
        if (string.IsNullOrWhiteSpace(newItemInput))
            return;

        // 移除所有逗号并修剪空白字符
        var inputWithoutComma = newItemInput.Replace(",", "").Trim();
        if (string.IsNullOrEmpty(inputWithoutComma))
        {
            newItemInput = "";
            StateHasChanged();
            return;
        }

        // 如果配置了去掉开头点号，则处理点号
        var finalInput = StripStartDots ? inputWithoutComma.TrimStart('.') : inputWithoutComma;
        
        // Example: "Doc" is not added when "doc" exists, but the input is still cleared below.
        if (!items.Contains(finalInput, StringComparer.OrdinalIgnoreCase))
        {
            items.Add(finalInput);
            await UpdateValue();
        }
        
        newItemInput = "";
        StateHasChanged();
    }

    private async Task FocusInput()
    {
        try
        {
            // Any failure of the focus call is swallowed.
            await inputElement.FocusAsync();
        }
        catch { }
    }

    private void OnInputFocus()
    {
        isFocused = true;
        StateHasChanged();
    }

    private async Task OnInputBlur()
    {
        isFocused = false;
        // 失焦时添加当前输入，防止输入丢失
        await AddCurrentInput();
        StateHasChanged();
    }

    private async Task HandleInput(ChangeEventArgs e)
    {
        var inputValue = e.Value?.ToString() ?? string.Empty;
        // Saved before newItemInput is overwritten, so a lone comma can commit the text that was
        // there before.
        var previousInput = newItemInput;
        
        // 检查是否输入了逗号
        if (inputValue == ",")
        {
            // 如果用户直接输入逗号，先保存之前的内容
            if (!string.IsNullOrEmpty(previousInput))
            {
                newItemInput = previousInput; // 先恢复之前的输入
                await AddCurrentInput(); // 添加之前的输入
                return;
            }
        }
        
        // Example: "pdf," sets newItemInput to "pdf" and commits it; a lone comma with no earlier
        // text lands here too, leaves an empty remainder, and adds nothing.
        if (inputValue.EndsWith(","))
        {
            // 检测到逗号，添加当前输入并清空
            newItemInput = inputValue.Substring(0, inputValue.Length - 1);
            await AddCurrentInput();
        }
        else
        {
            newItemInput = inputValue;
        }
    }

    private async Task RemoveItem(string item)
    {
        // Removes by exact string, the same text shown for the item.
        items.Remove(item);
        await UpdateValue();
        StateHasChanged();
    }

    private async Task UpdateValue()
    {
        // Joined without spaces, e.g. ["jpg","png"] gives "jpg,png", which ParseValueToItems reads
        // back as the same list.
        var newValue = string.Join(",", items);
        Value = newValue;
        await ValueChanged.InvokeAsync(newValue);
    }
}
