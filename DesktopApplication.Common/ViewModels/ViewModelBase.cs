using Prism.Mvvm;

namespace DesktopApplication.Common.ViewModels
{
    /// <summary>
    /// Base of every view model: RaisePropertyChanged(name) notifies the bound views.
    /// </summary>
    public abstract class ViewModelBase : BindableBase
    {
    }
}
