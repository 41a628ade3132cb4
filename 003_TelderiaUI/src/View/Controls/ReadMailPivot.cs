/*
 * Shows mail view models in a pivot, one page at a time, through a ReadMailProxyControl content
 * control. Setting SelectedIndex looks up the item at that index. If it is a MailViewModel, its
 * mail Id is compared with the last selected Id, and SetSelectedIndex gets true only when the Id
 * has changed. A swipe in either direction hides the current control's body panel and scrolls it
 * back to the top.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Telderia.UI.ViewModel;
using Newtonsoft.Json;
using System.Windows.Media;
using Toolkit.Controls;

//This namespace contains user controls
namespace Telderia.UI.View.Controls
{
    public class ReadMailPivot : LongListPivot
    {
        /// <summary>
        /// Holds the Id of the mail selected last, so that a newly selected mail can be told apart
        /// from a reselection of the same one.
        /// </summary>
        private string _selectedId;

        public override FrameworkElement CreateContentControl()
        {
            // ReadItem links the control back to this pivot. The TranslateTransform starts at a
            // zero offset.
            return new ReadMailProxyControl() 
            { 
                VerticalAlignment = VerticalAlignment.Stretch, 
                HorizontalAlignment = HorizontalAlignment.Stretch, 
                VerticalContentAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                RenderTransform =  new TranslateTransform { X = 0, Y = 0 },
                ReadItem = this
                
            };
        }

        public override int SelectedIndex
        {
            get
            {
                return base.SelectedIndex;
            }
            set
            {
                // A null source, an index outside the source's range, a null item or an item that
                // is not a MailViewModel changes nothing.
                if (itemsource != null && value >= 0 && value < itemsource.Count())
                {
                    var newObj = itemsource.ElementAt(value);
                    
                    if (newObj!= null)
                    {
                        var newMailViewModel = newObj as MailViewModel;
                        if (newMailViewModel!=null)
                        {
                            // For example, if index 2 is set twice with the same mail there, the
                            // first call passes true and the second passes false.
                            if (newMailViewModel.Mail.Id!= _selectedId)
                            {
                                _selectedId = newMailViewModel.Mail.Id;
                                base.SetSelectedIndex(value, true);
                            }
                            else
                            {
                                base.SetSelectedIndex(value, false);
                            }
                        }
                        
                    }

                }
            }
        }

        public override void SwipeLeft(object newitem)
        {
            // Does nothing unless the current item is a ReadMailProxyControl.
            var item = base.item as ReadMailProxyControl;
            if (item != null)
            {
                item.BodyPanel.Visibility = Visibility.Collapsed;
                item.ScrollTop();
            }
        }

        public override void SwipeRight(object newitem)
        {
            var item = base.item as ReadMailProxyControl;
            if (item != null)
            {
                item.BodyPanel.Visibility = Visibility.Collapsed;
                item.ScrollTop();
            }
        }
    }

}
