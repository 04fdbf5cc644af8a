/*
 * Relays app notifications from any publisher to subscribers through two static events. Publish
 * raises Published with the message, and DismissByPrefix raises DismissedByPrefix with a key
 * prefix. With no subscribers, both calls do nothing.
 */
using System;

namespace GallaRia.Services
{
    public sealed record AppNotificationMessage(string Key, string Title, string Message, string Tone = "info", object? Result = null)
    {
        public string Kind => Tone;
        /// <summary>
        /// Only the tones danger and error count as errors; Kind just mirrors Tone.
        /// </summary>
        public bool IsError => Tone is "danger" or "error";
        public bool IsUpdateAvailable => Key.StartsWith("update-", StringComparison.OrdinalIgnoreCase);
    }

    public static class AppNotificationCenter
    {
        public static event Action<AppNotificationMessage>? Published;
        public static event Action<string>? DismissedByPrefix;

        public static void Publish(AppNotificationMessage notification)
        {
            Published?.Invoke(notification);
        }

        public static void DismissByPrefix(string keyPrefix)
        {
            DismissedByPrefix?.Invoke(keyPrefix);
        }
    }
}
