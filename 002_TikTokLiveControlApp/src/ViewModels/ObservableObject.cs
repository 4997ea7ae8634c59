/*
 * Base for view models: SetProperty stores a value and raises PropertyChanged only when it differs
 * under EqualityComparer<T>.Default, returning whether it changed. Every notification is passed to
 * UiDispatcher.Post rather than calling handlers inline.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TikTokLiveControl.App.ViewModels;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        RaisePropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        RaisePropertyChanged(propertyName);
    }

    private void RaisePropertyChanged(string? propertyName)
    {
        // Copied before the null check, so the posted lambda calls the subscribers present at this
        // moment.
        var handler = PropertyChanged;
        if (handler is null)
        {
            return;
        }

        UiDispatcher.Post(() => handler(this, new PropertyChangedEventArgs(propertyName)));
    }
}
