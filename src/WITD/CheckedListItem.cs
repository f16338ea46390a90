using System;
using System.ComponentModel;

namespace WITD
{
    /// <summary>
    /// Adds IsChecked
    /// Use CheckedListItem<CustomItem> to wrap items
    /// http://blogs.msdn.com/b/msdnts/archive/2008/05/05/209045.aspx
    /// </summary>
    /// <typeparam name="T">Class Type</typeparam>
    public class CheckedListItem<T> : INotifyPropertyChanged
    {
        /// <summary>
        /// Written only through IsChecked, so every change raises PropertyChanged.
        /// </summary>
        private bool isChecked;

        public CheckedListItem()
        { }

        /// <summary>
        /// constructor with parameter
        /// </summary>
        /// <param name="initItem"></param>
        /// <param name="initChecked"></param>
        public CheckedListItem(T initItem, bool initChecked)
        {
            Item = initItem;
            IsChecked = initChecked;
        }

        public T Item { get; set; }

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value is unchanged,
        /// so the bound CheckBox always re-reads it. Item raises nothing, so it should be set
        /// before the item is bound.
        /// </summary>
        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                isChecked = value;
                NotifyPropertyChanged("IsChecked");
            }
        }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Event for firing notification of property change
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        /// <summary>
        /// sender for PropertyChanged
        /// </summary>
        /// <param name="propertyName">name of changed property</param>
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
