using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.ReactiveUI;
using FCModHub.ViewModels.Experimental;

namespace FCModHub.Views.Experimental;

public partial class GameplayRecipeBuilderDialog : ReactiveWindow<GameplayRecipeBuilderViewModel>
{
}
