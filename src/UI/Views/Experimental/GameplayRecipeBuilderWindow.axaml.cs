/*
 * Window code-behind that only loads its layout from the paired markup.
 */
using Avalonia.Controls;

namespace FCModHub.UI.Views.Experimental;

public partial class GameplayRecipeBuilderWindow : Window
{
    public GameplayRecipeBuilderWindow()
    {
        InitializeComponent();
    }
}
