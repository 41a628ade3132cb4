using System.Collections.ObjectModel;

namespace Toolkit
{
    /// <summary>
    /// Observable list of mail headers kept per folder.
    /// </summary>
    public class SilentObservableCollection<T> : ObservableCollection<T>
    {
    }
}
