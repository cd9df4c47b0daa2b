/*
 * Holds a name string and a value string. Each setter hands its backing field, the new value and a
 * property selector to SetProperty, which is inherited from ViewModelBase.
 */
namespace ScanOVAL.Framework
{
    public class NameValuePair : ViewModelBase
    {
        private string _name;
        private string _value;

        public string Name
        {
            get { return _name; }
            set
            {
                SetProperty(ref _name, value, () => Name);
            }
        }

        public string Value
        {
            get { return _value; }
            set
            {
                SetProperty(ref _value, value, () => Value);
            }
        }
    }
}
