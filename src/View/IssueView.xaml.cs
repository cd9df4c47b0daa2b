namespace ScanOVAL.View
{
    /// <summary>
    /// Shows an error or a notice held by its IssueViewModel.
    /// </summary>
    public partial class IssueView
    {
        public IssueView()
        {
            InitializeComponent();
        }
    }
}
