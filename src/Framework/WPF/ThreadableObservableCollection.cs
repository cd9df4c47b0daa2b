/*
 * Sends every change of the collection through OnDispatcher, including each Add inside AddRange,
 * since all the ObservableCollection change methods are overridden. OnDispatcher runs the change
 * at once when no dispatcher was given or the caller is already on the dispatcher's thread.
 * Otherwise it blocks in Dispatcher.Invoke until that thread has run the change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;

namespace ScanOVAL.Framework.WPF
{
    /// <summary>
    /// An observable collection that may be changed from any thread: each change runs on the
    /// thread of its dispatcher, where the views bound to it listen.
    /// </summary>
    public class ThreadableObservableCollection<T> : ObservableCollection<T>
    {
        private readonly Dispatcher _dispatcher;

        /// <summary>
        /// A null items starts the collection empty, and a null dispatcher makes every change run
        /// on the calling thread.
        /// </summary>
        public ThreadableObservableCollection(Dispatcher dispatcher, IEnumerable<T> items)
            : base(items ?? Enumerable.Empty<T>())
        {
            _dispatcher = dispatcher;
        }

        public void AddRange(IEnumerable<T> items)
        {
            // The whole loop is one dispatcher call, so each Add inside passes CheckAccess and
            // runs directly, still raising one notification per item.
            OnDispatcher(() =>
            {
                foreach (var item in items)
                    Add(item);
            });
        }

        protected override void InsertItem(int index, T item)
        {
            OnDispatcher(() => base.InsertItem(index, item));
        }

        protected override void SetItem(int index, T item)
        {
            OnDispatcher(() => base.SetItem(index, item));
        }

        protected override void MoveItem(int oldIndex, int newIndex)
        {
            OnDispatcher(() => base.MoveItem(oldIndex, newIndex));
        }

        protected override void RemoveItem(int index)
        {
            OnDispatcher(() => base.RemoveItem(index));
        }

        protected override void ClearItems()
        {
            OnDispatcher(() => base.ClearItems());
        }

        private void OnDispatcher(Action action)
        {
            if (_dispatcher == null || _dispatcher.CheckAccess())
                action();
            else
                _dispatcher.Invoke(action);
        }
    }
}
