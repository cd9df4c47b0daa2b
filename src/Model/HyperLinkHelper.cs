/*
 * Opens a link or path with the system's default handler and logs the request. On failure it logs
 * the error and shows a message box instead of throwing to the caller.
 */
using System;
using System.Diagnostics;
using NLog;
using ScanOVAL.Resources;

namespace ScanOVAL.Model
{
    public static class HyperLinkHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static void GoToHyperLink(string uriToNavigate)
        {
            Logger.Info(Resource.Logger_UserGoToURI, uriToNavigate);
            try
            {
                Process.Start(new ProcessStartInfo(uriToNavigate));
            }
            catch (Exception e)
            {
                // The resource text is filled with String.Format, so the link appears only through
                // a {0} placeholder.
                Logger.Error(e, String.Format(Resource.Logger_FailedOpenLinkError, uriToNavigate), e);
                System.Windows.MessageBox.Show("Unable to open report. See logs.");
            }
        }
    }
}
