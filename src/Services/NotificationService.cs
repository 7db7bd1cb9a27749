/*
 * Shows a Windows toast whose first text line is the title and whose second is the message.
 */
using Microsoft.Toolkit.Uwp.Notifications;

namespace Futonizer.Services
{
    public static class NotificationService
    {
        public static void ShowToast(string title, string message)
        {
            new ToastContentBuilder()
                .AddText(title)
                .AddText(message)
                .Show();
        }
    }
}
