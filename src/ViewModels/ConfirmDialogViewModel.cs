using System;
using System.Windows.Input;
using ReactiveUI;

namespace FCModHub.ViewModels;

/// <summary>
/// ViewModel per il dialog di conferma
/// </summary>
public class ConfirmDialogViewModel : ViewModelBase
{
    private string _title = "Confirm";

    /// <summary>
    /// Titolo del dialog
    /// </summary>
    public string Title
    {
        get => _title;
        set => this.RaiseAndSetIfChanged(ref _title, value);
    }

    private string _message = string.Empty;

    /// <summary>
    /// Messaggio da mostrare
    /// </summary>
    public string Message
    {
        get => _message;
        set => this.RaiseAndSetIfChanged(ref _message, value);
    }

    private string _confirmButtonText = "Yes";

    /// <summary>
    /// Testo del pulsante di conferma
    /// </summary>
    public string ConfirmButtonText
    {
        get => _confirmButtonText;
        set => this.RaiseAndSetIfChanged(ref _confirmButtonText, value);
    }

    private string _cancelButtonText = "No";

    /// <summary>
    /// Testo del pulsante di cancellazione
    /// </summary>
    public string CancelButtonText
    {
        get => _cancelButtonText;
        set
        {
            this.RaiseAndSetIfChanged(ref _cancelButtonText, value);
            // IsCancelButtonVisible is computed from CancelButtonText and has no field of its own,
            // so bound views only learn of a change through this notification; it is raised even
            // when the text is unchanged.
            this.RaisePropertyChanged(nameof(IsCancelButtonVisible));
        }
    }

    /// <summary>
    /// Indica se il pulsante di cancellazione deve essere visibile
    /// </summary>
    public bool IsCancelButtonVisible => !string.IsNullOrEmpty(CancelButtonText);

    /// <summary>
    /// Comando per confermare
    /// </summary>
    public ICommand ConfirmCommand { get; }

    /// <summary>
    /// Comando per cancellare
    /// </summary>
    public ICommand CancelCommand { get; }

    /// <summary>
    /// Action per chiudere il dialog
    /// </summary>
    public Action? RequestClose { get; set; }

    /// <summary>
    /// closeAction receives true on confirm and false on cancel; RequestClose may stay null.
    /// </summary>
    public ConfirmDialogViewModel(Action<bool> closeAction)
    {
        ConfirmCommand = ReactiveCommand.Create(() =>
        {
            // The result is passed before RequestClose runs, so it is delivered before the dialog
            // closes.
            closeAction(true);
            RequestClose?.Invoke();
        });

        CancelCommand = ReactiveCommand.Create(() =>
        {
            closeAction(false);
            RequestClose?.Invoke();
        });
    }
}
