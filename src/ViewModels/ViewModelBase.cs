using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalrarix.ViewModels;

/// <summary>
/// ViewModel de base pour tous les ViewModels de l'application
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
