/*
 * Common base that makes every view model a ReactiveUI ReactiveObject.
 */
using ReactiveUI;

namespace FCModHub.ViewModels;

public class ViewModelBase : ReactiveObject
{
}
