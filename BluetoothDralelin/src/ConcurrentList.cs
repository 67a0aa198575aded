namespace Bluetooth.Dralelin
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// This class is used to modify the list type in a way
    /// that allows us to read an immutable list from many threads
    /// while changing the list in another thread in such a way that
    /// all reading threads will get a synchronized state.
    /// </summary>
    public class ConcurrentList<T>
    {
        /// <summary>
        /// Each method returns a new list and never changes the one passed in, so readers keep a
        /// consistent snapshot.
        /// </summary>
        public static List<T> Clear(List<T> list)
        {
            List<T> newList = new List<T>(list);
            newList.Clear();
            return newList;
        }

        public static List<T> Add(List<T> list, T item)
        {
            // The copy is made first and the item appended to it; the original list is untouched.
            return new List<T>(list) { item };
        }

        public static List<T> RemoveAt(List<T> list, int index)
        {
            List<T> newList = new List<T>(list);
            newList.RemoveAt(index);
            return newList;
        }

        public static List<T> Remove(List<T> list, T item)
        {
            List<T> newList = new List<T>(list);
            newList.Remove(item);
            return newList;
        }
    }
}
