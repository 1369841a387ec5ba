/*
 * Serves the view model's two interactions while the window is active: picking a folder through
 * the platform storage provider, and closing the window with a result. Handlers are registered on
 * activation and removed again on deactivation.
 */
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Avalonia.ReactiveUI;
using FCModHub.ViewModels;
using ReactiveUI;

namespace FCModHub.Views;

public partial class ConfigureProfileDialog : ReactiveWindow<ConfigureProfileViewModel>
{
    public ConfigureProfileDialog()
    {
        InitializeComponent();

        this.WhenActivated((CompositeDisposable disposables) =>
        {
            ViewModel!
                .ShowFolderPickerDialogInteraction
                .RegisterHandler(DoShowFolderPickerDialogAsync)
                .DisposeWith(disposables);

            ViewModel!
                .CloseDialogInteraction
                .RegisterHandler(interactionContext =>
                {
                    Close(interactionContext.Input);
                    // The output must be set so that the view model's awaited interaction can
                    // complete.
                    interactionContext.SetOutput(Unit.Default);
                })
                .DisposeWith(disposables);
        });
    }

    private async Task DoShowFolderPickerDialogAsync(IInteractionContext<FolderPickerOpenOptions, IStorageFolder?> interaction)
    {
        IReadOnlyList<IStorageFolder> result = await StorageProvider.OpenFolderPickerAsync(interaction.Input);
        // A null or empty result becomes null, and only the first chosen folder is returned.
        interaction.SetOutput(result != null && result.Count > 0 ? result[0] : null);
    }
}
