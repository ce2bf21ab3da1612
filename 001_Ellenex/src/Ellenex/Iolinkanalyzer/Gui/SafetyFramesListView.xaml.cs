/*
 * A WPF user control lists safety frame view models and, while auto-scroll is on, scrolls to the
 * newest added frame. Assigning SafetyFramesList runs a static property-changed callback that
 * subscribes a handler to the new collection's CollectionChanged event. That handler reads
 * IsAutoScrollEnabled each time the collection changes, and on additions it queues a
 * ScrollIntoView on the list's dispatcher.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;

namespace Ellenex.IolinkAnalyzer.Gui
{
    /// <summary>
    /// Interaction logic for SafetyFramesListView.xaml
    /// </summary>
    public partial class SafetyFramesListView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Registering the changed callback here means every new collection assigned to the
        /// property, directly or through a binding, gets an auto-scroll handler attached.
        /// </summary>
        public static readonly DependencyProperty SafetyFramesListProperty =
            DependencyProperty.Register(
                nameof(SafetyFramesList),
                typeof(BatchingObservCollection<SafetyFrameViewModel>),
                typeof(SafetyFramesListView),
                new PropertyMetadata(attachedCollectionChangedCallback)
                );

        /// <summary>
        /// Make syncing easier, so that checkbox state may be accessed from outside
        /// </summary>
        public static readonly DependencyProperty IsAutoScrollEnabledProperty =
                DependencyProperty.Register(
                    nameof(IsAutoScrollEnabled),
                    typeof(bool),
                    typeof(SafetyFramesListView),
                    new PropertyMetadata(false)
                    );

        public BatchingObservCollection<SafetyFrameViewModel> SafetyFramesList
        {
            get { return (BatchingObservCollection<SafetyFrameViewModel>)GetValue(SafetyFramesListProperty); }
            set { SetValue(SafetyFramesListProperty, value); }
        }

        public bool IsAutoScrollEnabled
        {
            get { return (bool)GetValue(IsAutoScrollEnabledProperty); }
            set { SetValue(IsAutoScrollEnabledProperty, value); }
        }

        /// <summary>
        /// Register lambda as callback to potential changes of collection
        /// </summary>
        private static void attachedCollectionChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A binding source that becomes null leaves nothing to watch.
            if (e.NewValue == null)
                return;
            ((BatchingObservCollection<SafetyFrameViewModel>)e.NewValue).CollectionChanged +=
                 new NotifyCollectionChangedEventHandler((o, e2) =>
                 {
                     // The lambda captures d, so the handler always reaches the list inside the
                     // view that held the property when the collection was assigned.
                     var grid = ((SafetyFramesListView)d).lvSafetyFramesList;
                     // The flag is read when each change arrives rather than when the handler is
                     // attached, so toggling it affects the next batch; removes, moves and resets
                     // never scroll.
                     if (((SafetyFramesListView)d).IsAutoScrollEnabled
                        && e2.Action == NotifyCollectionChangedAction.Add)
                     {
                         // BeginInvoke queues the scroll to run after the current change
                         // notification has been handled, instead of inside it.
                         grid.Dispatcher.BeginInvoke(
                         () =>
                         {
                             // Only the last new item is scrolled to; a batch adding three frames
                             // brings the third one into view.
                             grid.ScrollIntoView(e2.NewItems[e2.NewItems.Count - 1]);
                         }
                     );
                     }
                 });
        }

        public SafetyFramesListView()
        {
            // InitializeComponent creates the XAML-declared controls, including
            // lvSafetyFramesList, which the scroll handler looks up later.
            InitializeComponent();
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills propertyName with the calling member's name, so a property setter
        /// can call this without arguments.
        /// </summary>
        public void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
