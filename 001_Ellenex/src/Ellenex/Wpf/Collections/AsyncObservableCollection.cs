/*
 * Lets callers change an observable collection from any thread by queuing each change on the
 * application's dispatcher without waiting; AddAsync inserts at the front, AddToEndAsync appends.
 */
using System;
using System.Windows;


namespace Ellenex.Wpf.Collections
{
    public class AsyncObservableCollection<T> : System.Collections.ObjectModel.ObservableCollection<T>
    {
        public void AddAsync(T obj)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() => Insert(0,obj)));
        }

        public void AddToEndAsync(T obj)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() => Add(obj)));    
        }

        public void ClearAsync()
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() => Clear()));
        }
    }
}
