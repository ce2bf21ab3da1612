/*
 * A batching collection whose inherited Update is called on a fixed timer, every 1000 ms unless
 * IntervalMilliseconds is changed. The timer runs on the application's UI dispatcher, so Update
 * runs on that thread. Construction therefore needs Application.Current to be set.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Ellenex.IolinkAnalyzer.Gui
{
    public class IntervalBatchingObservableCollection<T> : BatchingObservCollection<T>
    {
        #region Fields
        private DispatcherTimer _timer;

        private int _intervalMilliseconds = 1000;
        #endregion

        public int IntervalMilliseconds
        {
            get { return _intervalMilliseconds; }
            // Setting the current value again is ignored, and a new value takes effect on the
            // running timer.
            set
            {
                if (value != _intervalMilliseconds)
                {   
                    _timer.Interval = TimeSpan.FromMilliseconds(value);
                    _intervalMilliseconds = value;
                }
            }
        }

        public IntervalBatchingObservableCollection() : base(true)
        {
            _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(_intervalMilliseconds),
                                         DispatcherPriority.Normal,
                                         timer_Tick,
                                         Application.Current.Dispatcher);

            // Start the timer with the initial settings.
            _timer.Start();
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            Update();
        }
    }
}
