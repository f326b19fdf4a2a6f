/*
 * A COM-visible toast activator registered at startup under its GUID. A click on a toast shows a
 * message box on the UI thread and ignores the arguments and user input.
 */
using System.Runtime.InteropServices;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Ralvelia
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(NotificationActivator.INotificationActivationCallback))]
    [Guid("7B8F35A4-2C90-4A31-9D5E-6F9B1C8E4D72")]
    [ComVisible(true)]
    public class MyNotificationActivator : NotificationActivator
    {
        public override void OnActivated(string arguments, NotificationUserInput userInput, string appUserModelId)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                System.Windows.MessageBox.Show("Toast clicked!");
            });
        }
    }
}
