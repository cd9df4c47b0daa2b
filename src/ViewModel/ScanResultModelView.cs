/*
 * Keeps the audit items and their statistics in dispatcher-aware collections and drives the
 * default WPF collection view of the items. That view is shared by every binding to
 * SourceAuditItems. Display swaps its filter, and setting ResultGroup swaps its grouping and
 * sorting. Display also picks which placeholder tooltip (title, description, icon) is shown:
 * nothing loaded, scan still needed, or nothing detected. Reset and ResetAuditResult clear state
 * between runs: the first drops the items, the second keeps them but clears their results.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScanOVAL.Framework;
using ScanOVAL.Framework.WPF;
using ScanOVAL.Model;
using ScanOVAL.Model.Converters;
using ScanOVAL.Resources;
using Scap.Bridge.Oval.Model;
using Enums = ScanOVAL.Model.Enums;

namespace ScanOVAL.ViewModel
{
    public class ScanResultModelView : ViewModelBase
    {
        #region Global fields

        /// <summary>
        /// Pack URIs resolve inside the ScanOVAL assembly; the list icon serves the default and
        /// scan-needed tooltips, the check icon the nothing-found tooltip.
        /// </summary>
        private readonly ImageSource _listIcon = new BitmapImage(new Uri("pack://application:,,,/ScanOVAL;component/Images/list_72.png"));

        private readonly ImageSource _checkIcon = new BitmapImage(new Uri("pack://application:,,,/ScanOVAL;component/Images/check.png"));

        /// <summary>
        /// Built once in the constructor and reused each time risk grouping is selected: groups by
        /// SeverityLevel text from the converter, sorted highest severity first.
        /// </summary>
        private readonly PropertyGroupDescription _severityLevelGroupDescription;
        private readonly SortDescription _severityLevelSortDescription;

        /// <summary>
        /// Replaced by a new instance built from a snapshot of the current items each time product
        /// grouping is chosen.
        /// </summary>
        private ProductsGroupDescription _productsGroupDescription;

        private bool _isCanGroupByProduct;

        private bool _isCanGroupByRisk;

        private string _waitLoaderText;

        /// <summary>
        /// Changed only through ResultGroup, whose setter reapplies grouping before storing the new
        /// value.
        /// </summary>
        private Model.Enums.ScanResultGroupType _resultGroup;

        private AuditItem _selectedAuditItem;

        private bool _isExpanded;

        private bool _isTooltipActivated;
        private string _tooltipTitle;
        private string _tooltipDescription;
        private ImageSource _tooltipImage;

        #endregion

        public ScanResultModelView()
        {
            
            // Needs a running WPF application: if Application.Current is null, reading Dispatcher
            // throws NullReferenceException here.
            SourceAuditItems = new ThreadableObservableCollection<AuditItem>(System.Windows.Application.Current.Dispatcher, null);

            ScanResultStatsList = new ThreadableObservableCollection<ScanResultStats>(System.Windows.Application.Current.Dispatcher, null);

            #region Grouping description

            _severityLevelGroupDescription = new PropertyGroupDescription("SeverityLevel",
                new SeverityToTextConverter());
            _severityLevelSortDescription = new SortDescription("SeverityLevel", ListSortDirection.Descending);
            _productsGroupDescription = new ProductsGroupDescription();

            #endregion

            // The tooltip starts in the nothing-loaded state; Reset comes after the collections
            // exist because it clears them.
            SetDefaultTooltip();

            Reset();
        }

     
        #region Properties

        /// <summary>
        /// Последний использованный идентификатор проведения технической экспертизы
        /// </summary>
        public Guid AssessmentGuid { get; set; }

        /// <summary>
        /// Идентификатор конкретного отчета из которого представление собранно целиком или частично.
        /// </summary>
        public Guid ReportGuid { get; set; }

        /// <summary>
        /// Список отбработанных данных сканирования.
        /// </summary>
        public ThreadableObservableCollection<AuditItem> SourceAuditItems { get; set; }

        /// <summary>
        /// Список для отображения статистики отбработанных данных сканирования.
        /// </summary>
        public ThreadableObservableCollection<ScanResultStats> ScanResultStatsList { get; set; }

        /// <summary>
        /// Дата запуска сканирования объекта оценки.
        /// </summary>
        public DateTime StartScanDate { get; set; }

        /// <summary>
        /// Дата завершения сканирования объекта оценки.
        /// </summary>
        public DateTime StopScanDate { get; set; }

        /// <summary>
        /// Дата создания отчета.
        /// </summary>
        public DateTime ReportCreatedDate { get; set; }

        /// <summary>
        /// Возможность сгурппировать результаты сканирования по продуктам.
        /// </summary>
        public bool IsCanGroupByProduct
        {
            get { return _isCanGroupByProduct; }
            set
            {
                SetProperty(ref _isCanGroupByProduct, value, () => IsCanGroupByProduct);
            }
        }

        public bool IsCanGroupByRisk
        {
            get { return _isCanGroupByRisk; }
            set
            {
                SetProperty(ref _isCanGroupByRisk, value, () => IsCanGroupByRisk);
            }
        }

        /// <summary>
        /// Текст для отображения в момент проведения экспертизы.
        /// </summary>
        public string WaitLoaderText
        {
            get { return _waitLoaderText; }
            set
            {
                SetProperty(ref _waitLoaderText, value, () => WaitLoaderText);
            }
        }

        public Enums.ScanResultGroupType ResultGroup
        {
            get { return _resultGroup; }
            set
            {
                // The comparison runs before SetProperty, so grouping is rebuilt only on a real
                // change. Setting GroupByProduct twice keeps the product groups built from the
                // items present at the first selection.
                if (_resultGroup != value)
                    ScanResultGroupChanged(value);

                SetProperty(ref _resultGroup, value, () => ResultGroup);
            }
        }

        public AuditItem SelectedAuditItem
        {
            get { return _selectedAuditItem; }
            set
            {
                SetProperty(ref _selectedAuditItem, value, () => SelectedAuditItem);
            }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                SetProperty(ref _isExpanded, value, () => IsExpanded);
            }
        }

        public bool IsTooltipActivated
        {
            get { return _isTooltipActivated; }
            set
            {
                SetProperty(ref _isTooltipActivated, value, () => IsTooltipActivated);
            }
        }

        public string TooltipTitle
        {
            get { return _tooltipTitle; }
            set
            {
                SetProperty(ref _tooltipTitle, value, () => TooltipTitle);
            }
        }

        public string TooltipDescription
        {
            get { return _tooltipDescription; }
            set
            {
                SetProperty(ref _tooltipDescription, value, () => TooltipDescription);
            }
        }

        public ImageSource TooltipImage
        {
            get { return _tooltipImage; }
            set
            {
                SetProperty(ref _tooltipImage, value, () => TooltipImage);
            }
        }

        public IEnumerable<AuditItem> GetViewedAuditItems()
        {
            // Yields items as the UI currently shows them, with Display's filter and the grouping
            // order applied; enumeration is deferred until the caller iterates.
            return CollectionViewSource.GetDefaultView(SourceAuditItems).Cast<AuditItem>();
        }
        #endregion



        public void Reset()
        {
            // ReportGuid, SelectedAuditItem and the tooltip are left as they are.
            AssessmentGuid = Guid.Empty;
            SourceAuditItems.Clear();
            ScanResultStatsList.Clear();
            // If a grouping was active, this clears both grouping and sorting through the setter.
            ResultGroup = Enums.ScanResultGroupType.None;
            StopScanDate = StartScanDate = ReportCreatedDate = DateTime.MinValue;
        }

        public void ResetAuditResult()
        {
            // Items stay in place; a null ScanResult is what Display later treats as not yet
            // scanned.
            if (SourceAuditItems != null)
                foreach (var item in SourceAuditItems)
                {
                    item.IsEvaluated = false;
                    item.ScanResult = null;
                }

            ScanResultStatsList.Clear();
        }
        /// <summary>
        /// Each call replaces the view's filter with one that captures displayMode, then updates
        /// the tooltip unless withoutTooltip is set.
        /// </summary>
        public void Display(Enums.DisplayModeType displayMode, bool withoutTooltip = false)
        {
            // Фильтр отображения
            CollectionViewSource.GetDefaultView(SourceAuditItems).Filter = a =>
            {
                var item = a as AuditItem;
                // Entries that are not AuditItem are hidden.
                if (item == null) return false;

                switch (displayMode)
                {
                    case Enums.DisplayModeType.All:
                        return true;
                    case Enums.DisplayModeType.OnlyDetected:
                        // Null and False results are both hidden in this mode.
                        return item.ScanResult == ResultEnumeration.True;
                    default:
                        // An unknown mode throws from inside the filter whenever the view
                        // evaluates an item.
                        throw new ArgumentOutOfRangeException("displayMode", displayMode, null);
                }
            };

            if (withoutTooltip)
            {
                IsTooltipActivated = false;
                return;
            }


            // An empty list shows the nothing-loaded tooltip in either mode.
            if (SourceAuditItems == null || !SourceAuditItems.Any())
                SetDefaultTooltip();
            else
            {
                if (displayMode == Enums.DisplayModeType.OnlyDetected)
                {
                    // This check must precede the nothing-detected check, because a null result
                    // also counts as "not True". Example: items with results null, False, False
                    // show the scan-needed tooltip, not nothing-found.
                    if (SourceAuditItems.Any(ai => ai.ScanResult == null)) // есть еще не просканированные объекты.
                    {
                        SetScanNeededTooltip();
                        return;
                    }
                }

                if (displayMode == Enums.DisplayModeType.OnlyDetected)
                {
                    // Reached only when every item has a result; if none of them is True, the
                    // nothing-found tooltip is shown.
                    if (SourceAuditItems.All(ai => ai.ScanResult != ResultEnumeration.True)) // нет уязвимостей
                    {
                        SetNotFoundVulnerabilitiesTooltip();
                        return;
                    }
                }

                // Reached in All mode with any items, or in OnlyDetected with at least one True
                // result.
                IsTooltipActivated = false;
            }
        }

        private void ScanResultGroupChanged(Enums.ScanResultGroupType value)
        {
            // GetDefaultView returns the same view for the same collection, so these changes reach
            // every default binding.
            var cvs = CollectionViewSource.GetDefaultView(SourceAuditItems);

            switch (value)
            {
                case Enums.ScanResultGroupType.GroupByRisk:
                    cvs.GroupDescriptions.Clear();
                    cvs.GroupDescriptions.Add(_severityLevelGroupDescription);
                    // Only risk grouping sorts by severity; the other modes clear the sort again.
                    cvs.SortDescriptions.Clear();
                    cvs.SortDescriptions.Add(_severityLevelSortDescription);
                    break;
                case Enums.ScanResultGroupType.GroupByProduct:
                    // ToList takes a snapshot; items added later are not covered until product
                    // grouping is selected again.
                    _productsGroupDescription = new ProductsGroupDescription(SourceAuditItems.ToList());
                    cvs.GroupDescriptions.Clear();
                    // Only risk grouping keeps a sort; product grouping and None both clear it.
                    cvs.SortDescriptions.Clear();
                    cvs.GroupDescriptions.Add(_productsGroupDescription);
                    break;
                case Enums.ScanResultGroupType.None:
                    cvs.GroupDescriptions.Clear();
                    cvs.SortDescriptions.Clear();
                    break;
                default:
                    // Unknown values leave the view unchanged.
                    return;
            }
        }

        private void SetDefaultTooltip()
        {
            IsTooltipActivated = true;
            TooltipTitle = Resource.OvalAuditViewDefinitionsNotLoaded;
            TooltipDescription = Resource.OvalAuditViewStartBy;
            TooltipImage = _listIcon;
        }

        private void SetNotFoundVulnerabilitiesTooltip()
        {
            IsTooltipActivated = true;
            TooltipTitle = Resource.OvalAuditViewVulnsNotFound;
            TooltipDescription = Resource.OvalAuditViewVulnsNotFoundDesc;
            TooltipImage = _checkIcon;
        }

        private void SetScanNeededTooltip()
        {
            IsTooltipActivated = true;
            TooltipTitle = Resource.OvalAuditViewScanNotPerfomed;
            TooltipDescription = Resource.OvalAuditViewScanNotPerfomedDesc;
            TooltipImage = _listIcon;
        }
    }
}
