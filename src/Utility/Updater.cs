using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Xml;

namespace JottiQ.Utility
{
    public static class Updater
    {
        /// <summary>
        /// Asks the scanning service for the latest version on a background thread, and offers to
        /// open its download page when it is newer than this one. Otherwise, and when the check
        /// fails, the user is told only if they asked for the check.
        /// </summary>
        public static void CheckForUpdates(bool userAsked)
        {
            new Thread(() => Check(userAsked)) { IsBackground = true }.Start();
        }

        private static void Check(bool userAsked)
        {
            AssemblyName name = Assembly.GetExecutingAssembly().GetName();
            string message;
            try
            {
                XmlDocument answer = XmlHelper.getXmlResponse(XmlHelper.ServiceUrl("version.php"), HttpMethod.Get, null);
                string url = NewerVersionUrl(answer, name.Version);
                if (url != null)
                {
                    OnUIThread(() =>
                    {
                        string question = "A newer version of " + name.Name + " is available. Open its download page?";
                        if (MessageBox.Show(question, name.Name, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            Process.Start(url);
                        }
                    });
                    return;
                }
                message = "This is the latest version of " + name.Name + ".";
            }
            catch (Exception e)
            {
                message = "Unable to check for updates: " + (e.InnerException ?? e).Message;
            }

            if (userAsked)
            {
                OnUIThread(() => MessageBox.Show(message, name.Name, MessageBoxButton.OK, MessageBoxImage.Information));
            }
        }

        private static void OnUIThread(Action action)
        {
            Application.Current.Dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// Reads a Version answer: the download page when its Latest is above current, else null.
        /// </summary>
        internal static string NewerVersionUrl(XmlDocument answer, Version current)
        {
            XmlElement root = answer.DocumentElement;
            if (root == null || root.Name != "Version")
                throw new FormatException("the service sent no version.");

            Version latest = new Version(root.SelectSingleNode("Latest").InnerText);
            return (latest > current) ? root.SelectSingleNode("Url").InnerText : null;
        }
    }
}
