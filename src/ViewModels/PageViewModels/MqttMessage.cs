/*
 * Defines a small data type holding a single settable string value and no behaviour of its own.
 */
using System.Text.Json;
using System.Linq.Expressions;
using System.Windows;
using System.IO.Ports;
using System.Security;
using System.Net.Http.Json;
using System.Net.Http;
using System.Net.NetworkInformation;

using MaterialDesignThemes.Wpf;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Web.WebView2.Wpf;

using System.Collections.Concurrent;
using System.Net.Mail;
using System.Management;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Windows.Controls;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Packets;
using Hardcodet.Wpf.TaskbarNotification;
using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;

namespace Ralvelia.ViewModels.PageViewModels
{
    /// <summary>
    /// With no access modifier, the class is internal to its assembly and gets only the implicit
    /// parameterless constructor.
    /// </summary>
    class MqttMessage
    {
        /// <summary>
        /// Starts as null because the auto-property has no initializer, and any caller can
        /// overwrite it.
        /// </summary>
        public string target { get; set; }
    }
}
