/*
 * A WPF user control shows converted IO-Link transfers and can keep the newest one in view.
 * Binding TransferList fires a static callback that hooks the collection's CollectionChanged
 * event. On each Add, and only while IsAutoScrollEnabled is true, it queues a dispatcher call that
 * scrolls lvTransfers to the last added item.
 */
using System;
using System.Windows.Controls;
using Ellenex.Iodd;
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using System.Collections.Specialized;

namespace Ellenex.IolinkAnalyzer.Gui
{
    /// <summary>
    /// List of converted transfers
    /// </summary>
    internal partial class TransferListView : UserControl
    {
        /// <summary>
        /// The changed callback runs for each collection assigned here and attaches one auto-scroll
        /// handler to it.
        /// </summary>
        public static readonly DependencyProperty TransferListProperty =
            DependencyProperty.Register(
                nameof(TransferList),
                typeof(BatchingObservCollection<TransferListItemViewModel>),
                typeof(TransferListView),
                new PropertyMetadata(attachedCollectionChangedCallback)
                );

        /// <summary>
        /// Make syncing easier, so that checkbox state may be accessed from outside
        /// </summary>
        public static readonly DependencyProperty IsAutoScrollEnabledProperty =
                DependencyProperty.Register(
                    nameof(IsAutoScrollEnabled),
                    typeof(bool),
                    typeof(TransferListView),
                    new PropertyMetadata(false)
                    );

        public BatchingObservCollection<TransferListItemViewModel> TransferList
        {
            get { return (BatchingObservCollection<TransferListItemViewModel>)GetValue(TransferListProperty); }
            set { SetValue(TransferListProperty, value); }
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
            ((BatchingObservCollection<TransferListItemViewModel>)e.NewValue).CollectionChanged +=
                 new NotifyCollectionChangedEventHandler((o, e2) =>
                 {
                     // The view instance comes from the captured d, so each handler acts on the
                     // list of the view that owned the collection.
                     var grid = ((TransferListView)d).lvTransfers;
                     // The checkbox-backed flag is checked per change, so turning auto-scroll off
                     // stops scrolling at once without detaching the handler.
                     if (((TransferListView)d).IsAutoScrollEnabled
                        && e2.Action == NotifyCollectionChangedAction.Add)
                     {
                         // The scroll is deferred through the dispatcher queue and is not run
                         // during the collection's change notification.
                         grid.Dispatcher.BeginInvoke(
                         () =>
                        {
                            // For a batch of added transfers, only the final one is scrolled into
                            // view.
                            grid.ScrollIntoView(e2.NewItems[e2.NewItems.Count - 1]);
                        }
                     );
                     }
                 });
        }

        public TransferListView()
        {
            // InitializeComponent builds lvTransfers from the XAML, which the scroll handler
            // relies on.
            InitializeComponent();
        }
    }
}
