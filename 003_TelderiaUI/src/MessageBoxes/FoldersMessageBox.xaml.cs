using System;
using System.Windows.Controls;

using Telderia.Model;

namespace Telderia.UI.MessageBoxes
{
    /// <summary>
    /// Picks the folder to move a message to, from the main page's folder list.
    /// </summary>
    public partial class FoldersMessageBox : UserControl, Toolkit.UI.IMessageBox<Folder>
    {
        public event Action<Folder> OnResultGet;
        public object Data { get; set; }

        public FoldersMessageBox()
        {
            InitializeComponent();
        }

        private void FoldersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var folder = FoldersList.SelectedItem as Folder;
            if (folder != null && OnResultGet != null)
                OnResultGet(folder);
        }
    }
}
