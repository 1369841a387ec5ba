using System;
using Avalonia.Markup.Xaml;

namespace FCModHub.UI;

/// <summary>
/// Text of the windows under UI/Views/Experimental, written {ui:Loc Key=..., Default=...}. This
/// build has no string table, so the text shown is Default, or the key itself when Default is
/// missing.
/// </summary>
public sealed class LocExtension : MarkupExtension
{
    public string Key { get; set; } = string.Empty;

    public string? Default { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider) => Default ?? Key;
}
