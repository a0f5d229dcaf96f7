/*
 * Common base for the view models; it adds nothing beyond ObservableObject's change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorlaVio.ViewModels;

public class ViewModelBase : ObservableObject
{
}
