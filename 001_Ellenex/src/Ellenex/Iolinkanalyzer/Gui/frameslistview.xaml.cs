/*
 * Shows a list of frame view models and can keep the newest row in view. Binding a collection to
 * FramesList fires the change callback, which subscribes to that collection's change events. After
 * that, each Add made while IsAutoScrollEnabled is true queues a scroll to the last added item on
 * the list's dispatcher.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace Ellenex.IolinkAnalyzer.Gui
{
    /// <summary>
    /// Interaction logic for FramesListView.xaml
    /// </summary>
    internal partial class FramesListView: UserControl, INotifyPropertyChanged
    {

        /// <summary>
        /// The metadata callback is what wires up auto-scroll, so a collection is only watched when
        /// it is assigned through this property.
        /// </summary>
        public static readonly DependencyProperty FramesListProperty = DependencyProperty.Register("FramesList", typeof(BatchingObservCollection<FrameViewModel>), typeof(FramesListView),
                                                                                                new PropertyMetadata(attachedCollectionChangedCallback));

        public BatchingObservCollection<FrameViewModel> FramesList
        {
            get { return (BatchingObservCollection<FrameViewModel>)GetValue(FramesListProperty); }
            set { SetValue(FramesListProperty, value); }
        }

        /// <summary>
        /// Defaults to false, so the list does not follow new frames until this is set.
        /// </summary>
        public static readonly DependencyProperty IsAutoScrollEnabledProperty = DependencyProperty.Register("IsAutoScrollEnabled", typeof(bool), typeof(FramesListView),
                                                                                                            new PropertyMetadata(false));

        public bool IsAutoScrollEnabled
        {
            get { return (bool)GetValue(IsAutoScrollEnabledProperty); }
            set { SetValue(IsAutoScrollEnabledProperty, value); }
        }

        public FramesListView()
        {
            InitializeComponent();
        }

        // The dependy property implementation is without INotifyProperty. (Not the best way)
        // In cae of we want to bind another depen-prop this is not updated. For that perpose INotifyPropertyChanged is implemented ... 
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private static void attachedCollectionChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A binding source that becomes null leaves nothing to watch.
            if (e.NewValue == null)
                return;
            ((BatchingObservCollection<FrameViewModel>)e.NewValue).CollectionChanged += delegate (object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e2)
            {
                // The control comes from the closure, so the handler scrolls the view that the
                // collection was bound to.
                ListView grid = (d as FramesListView).lvFramesList;

                // The flag is read when the event fires, so switching it takes effect on the next
                // add; removes, moves and resets never scroll.
                if ( (d as FramesListView).IsAutoScrollEnabled && e2.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                {
                    // BeginInvoke queues the scroll on the list's dispatcher instead of running it
                    // inside the change notification.
                    grid.Dispatcher.BeginInvoke(new System.Action(() => {
                        // Taking the last of the new items covers batched adds: if three frames
                        // arrive in one event, Count is 3 and index 2, the newest, is brought into
                        // view.
                        grid.ScrollIntoView(e2.NewItems[e2.NewItems.Count - 1]);
                    }));
                }
            };
        }
    }
}
