using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.Specialized;
using System.Threading;
using System.Windows;
using Ellenex.Util;

namespace Ellenex.IolinkAnalyzer.Gui
{
  /// <summary>
  /// This class is used to pass a bach of frames to the GUI. It exposes an IEnumerable type.
  /// You can add new frames and the update is then done, which causes one CollectionChanged event
  /// with the new items. This class is based on.
  /// https://stackoverflow.com/questions/670577/observablecollection-doesnt-support-addrange-method-so-i-get-notified-for-each/670617#670617
  /// But it has been extended. The events are not fired within an add command. This is now done in 
  /// the update function. This allows to add multiple items.
  /// 
  /// The Clear function is not used here. If the list has been cleared and only new items are added
  /// it causes an add event. The first clear causes WPF to freez. Easier solution was to override
  /// the clear function and only clear the input collection on a clear event. Instead of clearing the
  /// new GUI collection a new object is crated.
  /// 
  /// Btw: Deleting a GUI collection can only be done from the context of the widget's owner thread.
  /// So you have to swith to this thread. The framework then provides the Clear function in the
  /// GUI container. If you don't then this exception is thrown:
  /// 
  /// System.NotSupportedException:
  /// 'This type of CollectionView does not support changes to its SourceCollection from a thread 
  /// different from the Dispatcher thread.'
  /// </summary>
  public class BatchingObservCollection<T> : INotifyCollectionChanged, ICollection<T>
  {
    public event NotifyCollectionChangedEventHandler CollectionChanged;

    public int Count => _list.Count;

    public bool IsReadOnly => false;

    /// <summary>
    /// True puts each new item at index 0, so the newest is first. False appends at the end.
    /// </summary>
    public bool AppendToStart { get; set; } = true;

    private List<T> _list = new List<T>();

    private List<T> _newItems = new List<T>();

    private AutoResetEvent _clearCompleteWait = new AutoResetEvent(false);


    public BatchingObservCollection(bool appendToStart = true)
    {
      this.AppendToStart = appendToStart;
    }

    /// <summary>
    /// Handle the updates here.
    /// </summary>
    public void Update()
    {
      // Raises one Add event for everything added since the last call. With nothing pending, no
      // event fires.
      if (_newItems.Count > 0)
      {
        NotifyCollectionChangedEventArgs args;
        if (AppendToStart)
        {
          // Pending items are in the same newest-first order as the head of _list, so they start
          // at index 0. For example, adding A, B, C gives [C, B, A] in both lists.
          args = new NotifyCollectionChangedEventArgs(
          NotifyCollectionChangedAction.Add, _newItems, 0);
        }
        else
        {
          args = new NotifyCollectionChangedEventArgs(
          NotifyCollectionChangedAction.Add, _newItems);
        }

        CollectionChanged?.Invoke(this, args);
        // Replaced rather than cleared, so the list handed to the event args is left as it was.
        _newItems = new List<T>();
      }
    }

    /// <summary>
    /// Raises no event. Bound views see the item only after the next Update.
    /// </summary>
    public void Add(T item)
    {
      if (AppendToStart)
      {
        _list.Insert(0, item);
        _newItems.Insert(0, item);
      }
      else
      {
        _list.Add(item);
        _newItems.Add(item);
      }
    }

    public void Clear()
    {
      // Pending items are dropped too, so a later Update never announces items that are no longer
      // in the list.
      _list.Clear();
      _newItems.Clear();
      NotifyCollectionChangedEventArgs args = new NotifyCollectionChangedEventArgs(
      NotifyCollectionChangedAction.Reset);

      CollectionChanged?.Invoke(this, args);
    }

    public void ClearAsync()
    {
      // Bound WPF views accept Reset only on the dispatcher thread. Other threads hand the clear
      // over and block until ClearHandler has run.
      if (!Application.Current.Dispatcher.CheckAccess())
      {
        Application.Current.Dispatcher.BeginInvoke(new ClearDelegate(ClearHandler));
        _clearCompleteWait.WaitOne();
      }
      else
      {
        this.Clear();
      }
    }

    private delegate void ClearDelegate();


    private void ClearHandler()
    {
      this.Clear();
      // Releases the thread waiting in ClearAsync.
      _clearCompleteWait.Set();
    }


    public bool Contains(T item)
    {
      return _list.Contains(item);
    }

    public void CopyTo(T[] array, int arrayIndex)
    {
      _list.CopyTo(array, arrayIndex);
    }

    public IEnumerator<T> GetEnumerator()
    {
      return _list.GetEnumerator();
    }

    public bool Remove(T item)
    {
      bool removed = _list.Remove(item);
      if (removed)
      {
        // Pending items are dropped because the Reset makes views re-read all of _list, which
        // already holds them.
        _newItems.Clear();
        NotifyCollectionChangedEventArgs args = new NotifyCollectionChangedEventArgs(
        NotifyCollectionChangedAction.Reset);

        CollectionChanged?.Invoke(this, args);
      }

      return removed;
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return _list.GetEnumerator();
    }
  }
}
