/*
 * Hosts the event list and keeps its newest entry in view while auto-scroll is on. Assigning
 * EventList subscribes to the new collection's change events. On each Add notification, if
 * IsAutoScrollEnabled is true, the last new item is scrolled into view.
 */
using System;

using System.Collections.Specialized;
using System.Dynamic;
using System.Windows;
using System.Windows.Controls;

namespace Ellenex.IolinkAnalyzer.Gui
{
    /// <summary>
    /// Interaction logic for EventListView.xaml
    /// </summary>
    internal partial class EventListView : UserControl
    {

        #region Fields
        /// <summary>
        /// The callback runs each time a new collection is assigned, including the one set in the
        /// constructor.
        /// </summary>
        public static readonly DependencyProperty EventListProperty =
            DependencyProperty.Register("EventList", typeof(BatchingObservCollection<IolinkEventViewModel>),
                typeof(EventListView),
                new PropertyMetadata(new PropertyChangedCallback(attachedCollectionChangedCallback)));

        public static readonly DependencyProperty IsAutoScrollEnabledProperty =
            DependencyProperty.Register("IsAutoScrollEnabled", typeof(bool), typeof(EventListView),
                new PropertyMetadata(false));
        #endregion

        private static void attachedCollectionChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != null)
            {
                ((BatchingObservCollection<IolinkEventViewModel>)e.NewValue).CollectionChanged += new NotifyCollectionChangedEventHandler((sender, e2) =>
                {
                    // The control and its list are read inside the handler when a change happens,
                    // not at the time of subscribing.
                    var grid = ((d as EventListView).lvEventList);
                    if ((d as EventListView).IsAutoScrollEnabled && e2.Action == NotifyCollectionChangedAction.Add)
                    {
                        // Scrolling is queued on the dispatcher rather than run inside the change
                        // notification, so it happens after the handler returns.
                        grid.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Only the last item of a multi-item Add is scrolled to, so adding
                            // three items scrolls to the third.
                            grid.ScrollIntoView(e2.NewItems[e2.NewItems.Count - 1]);
                        }));
                    }
                });
            }
        }

        public BatchingObservCollection<IolinkEventViewModel> EventList
        {
            get { return (BatchingObservCollection<IolinkEventViewModel>)GetValue(EventListProperty); }
            set { SetValue(EventListProperty, value); }
        }

        public bool IsAutoScrollEnabled
        {
            get { return (bool)GetValue(IsAutoScrollEnabledProperty); }
            set { SetValue(IsAutoScrollEnabledProperty, value); }
        }

        public EventListView()
        {
            // Assigned before InitializeComponent, so the callback subscribes before the list
            // control is created.
            EventList = new BatchingObservCollection<IolinkEventViewModel>(true);

            InitializeComponent();
        }
    }
}
