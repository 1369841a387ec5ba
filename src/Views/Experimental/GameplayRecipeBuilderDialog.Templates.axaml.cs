/*
 * Builds the dialog's item templates in code. Three of them show one bound text property with
 * wrapping. One draws a label inside a styled pill border. Two more are panel templates for laying
 * items out. The text templates share one helper that creates a wrapping TextBlock bound to a path
 * on each item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.ReactiveUI;
using FCModHub.ViewModels.Experimental;
using ReactiveUI;

namespace FCModHub.Views.Experimental;

public partial class GameplayRecipeBuilderDialog : ReactiveWindow<GameplayRecipeBuilderViewModel>
{
    private static IDataTemplate CreateDescriptionTemplate()
    {
        return new FuncDataTemplate<object>((_, _) => CreateWrappedText("Description"));
    }

    private static IDataTemplate CreateSummaryTemplate()
    {
        return new FuncDataTemplate<object>((_, _) => CreateWrappedText("Summary"));
    }

    private static IDataTemplate CreateHintTemplate()
    {
        return new FuncDataTemplate<object>((_, _) => CreateWrappedText("Hint"));
    }

    /// <summary>
    /// The path resolves against the item's data context, so each item must expose a property with
    /// that name.
    /// </summary>
    private static TextBlock CreateWrappedText(string path)
    {
        var textBlock = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        textBlock.Bind(TextBlock.TextProperty, new Binding(path));
        return textBlock;
    }

    private static ITemplate<Panel?> CreatePillPanelTemplate()
    {
        // A horizontal WrapPanel places pills left to right and starts a new row when the width
        // runs out.
        return new FuncTemplate<Panel?>(() => new WrapPanel
        {
            Orientation = Orientation.Horizontal
        });
    }

    private static IDataTemplate CreatePillTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var pill = new Border();
            pill.Classes.Add("experimental-pill");
            // Adds the accent class on top of the base pill class only while the item's IsAccent
            // value binds to true.
            pill.BindClass("experimental-pill-accent", new Binding("IsAccent"), null!);

            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Label"));
            text.Classes.Add("experimental-pill-text");
            pill.Child = text;

            return pill;
        });
    }

    private static ITemplate<Panel?> CreateVirtualizingPanelTemplate()
    {
        // VirtualizingStackPanel creates item containers only for the items in view.
        return new FuncTemplate<Panel?>(() => new VirtualizingStackPanel());
    }
}
