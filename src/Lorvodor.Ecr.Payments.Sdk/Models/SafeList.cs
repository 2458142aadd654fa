/*
 * Wraps a List<T> behind one private lock; every method takes it, and both read methods return new
 * lists rather than the inner one.
 */
using System.Collections.Generic;

namespace Lorvodor.Ecr.Payments.Sdk.Models
{
    public class SafeList<T>
    {
        private List<T> _list;

        private readonly object _lock = new object();

        public SafeList()
        {
            _list = new List<T>();
        }

        public void Add(T item)
        {
            lock (_lock)
            {
                _list.Add(item);
            }
        }

        /// <summary>
        /// The copy and the Clear run under one lock, so an item added concurrently lands either in
        /// this batch or in the next call's, never lost between them.
        /// </summary>
        public List<T> GetAndRemoveAll()
        {
            lock (_lock)
            {
                List<T> eventLogList = new List<T>(_list);
                _list.Clear();

                return eventLogList;
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _list.Clear();
            }
        }

        public List<T> GetAll()
        {
            lock (_lock)
            {
                return new List<T>(_list);
            }
        }
    }
}
