/*
 * Base for bindable share endpoints, carrying an end type, a Guid id and a Title that raises
 * PropertyChanged when set.
 */
using System;
using System.Runtime.CompilerServices;

namespace Communication.Model
{
    public class ShareBase : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling member's name when no argument is given; copying
        /// the handler first means an unsubscribe between the check and the call cannot leave it
        /// null.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        public EmEndType EndType { get; set; }

        private string _title = string.Empty;

        public virtual string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                OnPropertyChanged("Title");
            }
        }
        public virtual Guid EndId { get; set; }

    }
}
