/*
 * Code-behind for a user control whose constructor loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace FCModHub.Views.Experimental;

public partial class SharedPresetPreviewView : UserControl
{
    public SharedPresetPreviewView()
    {
        InitializeComponent();
    }
}
