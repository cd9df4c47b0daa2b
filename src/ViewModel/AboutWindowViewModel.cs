/*
 * Builds the data for an About window: a list of name-value rows with the application and SCAP
 * versions, install id, vendor and support text, and a command that opens the vendor site through
 * HyperLinkHelper.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Scap.Bridge;
using ScanOVAL.Framework;
using ScanOVAL.Framework.WPF;
using ScanOVAL.Model;
using ScanOVAL.Model.Enums;
using ScanOVAL.Resources;

namespace ScanOVAL.ViewModel
{
    public class AboutItems : ObservableCollection<NameValuePair>
    {
        /// <summary>
        /// Lets collection-initializer entries be written as plain name and value pairs, as the
        /// constructor does.
        /// </summary>
        public void Add(string name, string value)
        {
            Add(new NameValuePair {Name = name, Value = value});
        }
    }

    class AboutWindowViewModel : ViewModelBase
    {
        public AboutWindowViewModel()
        {
            var registryRootGuid = Guid.NewGuid();
            // A new Guid is generated on each construction and passed along with the InstallId
            // key.
            Guid installId = Helper.Instance.GetGuidValue(RegistryKeyName.InstallId, registryRootGuid);

            AboutItems = new AboutItems
            {               
               { Resource.SoftwareVersion, Helper.GetAppVersion(false)},
               { Resource.ScapVersion, About.Instance.ProductFullVersion},
               { Resource.InstallId, installId.ToString()},
               { Resource.Vendor, Resource.VendorName},
               { Resource.Support, Resource.SupportText}
            };
        }

        public AboutItems AboutItems { get; set; }

        ICommand _goCompanySiteCommand;
        public ICommand GoCompanySiteCommand
        {
            // Created on first access and reused afterwards.
            get { return _goCompanySiteCommand ?? (_goCompanySiteCommand = new RelayCommand(GoCompanySite)); }
        }

        static void GoCompanySite()
        {
            HyperLinkHelper.GoToHyperLink("http://www.vendor.example/");
        }
    }
}
