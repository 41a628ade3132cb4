using Microsoft.Practices.Prism.ViewModel;

namespace Telderia.UI.ViewModel
{
    /// <summary>
    /// Базовый тип для ViewModel
    /// </summary>
    public class BaseViewModel : NotificationObject
    {
        /// <summary>
        /// Backing field for the progress indicator flag.
        /// </summary>
        private bool _inProgress;
        /// <summary>
        /// Показывает или прячет индикатор прогресса
        /// </summary>
        public bool InProgress
        {
            get { return _inProgress; }
            set
            {
                _inProgress = value;
                RaisePropertyChanged("InProgress");
            }
        }
    }
}
