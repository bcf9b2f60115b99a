/*
 * Gives view models change notification. A property can be named by a lambda such as () => Name,
 * whose member name is extracted and raised through the string overload.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace PcToPhoneWindow.ViewModel
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        protected void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            var propertyName = GetPropertyName(propertyExpression);
            RaisePropertyChanged(propertyName);
        }
        private static string GetPropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            // The cast throws unless the lambda body is a plain member access: () => Name works,
            // but () => !Flag does not.
            var expression = (MemberExpression)propertyExpression.Body;
            return expression.Member.Name;
        }

        /// <summary>
        /// 属性变更事件
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
