/*
 * Holds one notification entry for display. Key, title, message and tone are fixed at
 * construction, and only the read flag can change afterwards, raising change notifications when it
 * does. The key's prefix decides which action buttons show: keys starting with "update-" show the
 * update actions instead of the standard ones, and keys starting with "license-expired:" add the
 * purchase action.
 */
using System.Windows;

namespace GallaRia.ViewModels;

public sealed class AppNotificationItemViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isRead;

    public AppNotificationItemViewModel(string key, string title, string message, string tone, bool isRead = false, bool isLocal = false)
    {
        Key = key;
        Title = title;
        Message = message;
        Tone = tone;
        _isRead = isRead;
        IsLocal = isLocal;
    }

    public string Key { get; }
    public string Title { get; }
    public string Message { get; }
    public string Tone { get; }
    public bool IsLocal { get; }
    public bool IsError { get; init; }
    /// <summary>
    /// The prefix test is ordinal and ignores case, so a key such as "Update-1" also counts.
    /// </summary>
    public bool IsUpdateNotification => Key.StartsWith("update-", StringComparison.OrdinalIgnoreCase);
    public bool IsPurchaseNotification => Key.StartsWith("license-expired:", StringComparison.OrdinalIgnoreCase);
    public Visibility PurchaseActionVisibility => IsPurchaseNotification ? Visibility.Visible : Visibility.Collapsed;
    public Visibility UpdateActionsVisibility => IsUpdateNotification ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// This is the exact inverse of UpdateActionsVisibility, so a purchase notification shows the
    /// standard actions as well as the purchase action.
    /// </summary>
    public Visibility StandardActionsVisibility => IsUpdateNotification ? Visibility.Collapsed : Visibility.Visible;

    public bool IsRead
    {
        get => _isRead;
        set
        {
            // Returning early on an unchanged value keeps bindings from getting redundant
            // notifications.
            if (_isRead == value) return;
            _isRead = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsRead)));
            // ReadOpacity is derived from IsRead, so it must be announced too or bound opacity
            // would stay stale.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ReadOpacity)));
        }
    }

    /// <summary>
    /// Read items are drawn at 62% opacity and unread ones at full opacity.
    /// </summary>
    public double ReadOpacity => IsRead ? .62 : 1;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
