/*
 * Keeps an observable, lockable list of view models that each wrap a BaseItem entity. The
 * constructors fill it from entities, which get a new view model each, or from existing view
 * models, passing every candidate's entity through PopulateFilter first. Insertion, removal and
 * lookup lock on the list itself; each inserted view model gets a PropertyChanged subscription,
 * which RemoveViewModel detaches before disposing it. ClearItems, DeleteAll and Dispose dispose
 * the items, and ToListBaseEntity maps the view models back to their entities.
 */
namespace Bluetooth.Dralelin
{
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Reflection;
    using System.Reflection.Emit;
    using System.Runtime.CompilerServices;
    using System.Xml.Serialization;
    using System.Threading;
    using System.Collections.Specialized;
    
    /// <summary>
    /// Observable list of item view models, built from entities or existing view models and
    /// filtered by PopulateFilter.
    /// </summary>
    public abstract class BaseItemViewModelList<T, BT> : ObservableCollection<T>, IDisposable where T : BaseItemViewModel<BT> where BT : BaseItem, new()
    {
        /// <summary>
        /// A new empty list is built on every read unless a subclass overrides it.
        /// </summary>
        protected virtual List<String> SortProperties { get { return new List<String>(); } }
        protected virtual ListSortDirection SortDirection { get { return ListSortDirection.Ascending; } }

        private bool mDisposed;

        #region private state
        private string mFilterByTextToFind = string.Empty;

        #endregion

        #region constructors & init
        protected BaseItemViewModelList()
        {
        }

        /// <summary>
        /// Src is itself an ICollection&lt;T&gt;, so this binds to the view-model overload of
        /// Populate and the same view model instances end up in both lists.
        /// </summary>
        protected BaseItemViewModelList(
            BaseItemViewModelList<T, BT> Src
            )
        {
            this.Populate(Src);
            SetViewFilter();
            SetViewSort();
            Init();
        }

        protected BaseItemViewModelList(
            ICollection<T> aEntityViewModelList
            )
        {
            Populate(aEntityViewModelList);
            SetViewFilter();
            SetViewSort();
            Init();
        }

        /// <summary>
        /// One view model is created per entity that passes PopulateFilter, through
        /// CreateViewModel.
        /// </summary>
        protected BaseItemViewModelList(
            ICollection<BT> aEntities
            )
        {
            Populate(aEntities);
            SetViewFilter();
            SetViewSort();
            Init();
        }

        private void Init()
        {
        }

        /// <summary>
        /// Read fresh on each access, so the value depends on the calling thread and is null on a
        /// thread with no synchronization context.
        /// </summary>
        protected System.Threading.SynchronizationContext GuiDispatcher { get { return System.Threading.SynchronizationContext.Current; } }

        public void SetViewSort()
        {
        }

        #endregion

        #region observable collection overrides
        /// <summary>
        /// Both Gui helpers run the delegate synchronously on the calling thread.
        /// </summary>
        protected void GuiBeginInvoke(Delegate method, params object[] args)
        {
            // Exceptions thrown by the delegate reach the caller wrapped in a
            // TargetInvocationException.
            method.DynamicInvoke(args);
        }

        protected void GuiInvoke(Delegate method, params object[] args)
        {
            method.DynamicInvoke(args);
        }

        /// <summary>
        /// Items are disposed before they are removed, while they are still enumerable.
        /// </summary>
        protected override void ClearItems()
        {
            // Handlers attached by InsertViewModel stay attached here; only RemoveViewModel
            // detaches them.
            foreach (Object o in this)
            {
                if (o is IDisposable)
                    (o as IDisposable).Dispose();
            }
            // The base implementation raises a Reset collection change after the items are gone.
            base.ClearItems();
        }

        public virtual void DeleteAll()
        {
            // Going through ClearItems means every disposable item is disposed before the list
            // empties.
            ClearItems();
        }
        #endregion
        #region populate
        /// <summary>
        /// T must have a public constructor taking BT; on failure the exception is swallowed and
        /// null is returned.
        /// </summary>
        protected virtual T CreateViewModel(BT aEntity)
        {
            T viewModel = null;

            try
            {
                // The constructor is chosen at run time by the argument's type; a missing matching
                // constructor throws and ends in the catch below.
                viewModel = Activator.CreateInstance(typeof(T), new object[] { aEntity }) as T;
            }
            catch (Exception e)
            {
                e.ToString();
            }

            return viewModel;
        }

        public virtual void Populate(
                   ICollection<BT> aEntities
                   )
        {
            int number = 0;
            foreach (BT entity in aEntities)
            {
                if (PopulateFilter(entity))
                {
                    // A null view model from CreateViewModel makes InsertViewModel throw when it
                    // subscribes to PropertyChanged.
                    InsertViewModel(entity);
                }
                ++number;
            }
        }


        public virtual void Populate(
                   ICollection<T> aViewModelList
                   )
        {
            foreach (T viewModel in aViewModelList)
            {
                // Existing view models are judged by their wrapped entity, so both Populate
                // overloads apply the same rule.
                if (PopulateFilter(viewModel.BaseItem))
                {
                    InsertViewModel(viewModel);
                }
            }
        }

        protected T FindViewModel(BT aEntity)
        {
            lock (this)
            {
                // Items are matched by Id; with duplicate Ids the first in list order wins, and
                // null means no match.
                T viewModel = this.FirstOrDefault(v => v.Id == aEntity.Id);

                return viewModel;
            }
        }

        protected void RemoveViewModel(T aViewModel)
        {
            // Insert, Find and Remove share this monitor, and because it is reentrant
            // InsertViewModel(BT) can call InsertViewModel(T) while already holding it.
            lock (this)
            {
                if (aViewModel != null)
                {
                    // Unsubscribed first so the removed view model no longer holds a reference
                    // back to this list.
                    aViewModel.PropertyChanged -= viewModel_PropertyChanged;

                    // The item is removed, and CollectionChanged raised, before it is disposed, so
                    // collection handlers still see a live object.
                    this.Remove(aViewModel);

                    if (aViewModel is IDisposable)
                        (aViewModel as IDisposable).Dispose();
                }
            }
        }

        protected T InsertViewModel(BT aEntity)
        {
            lock (this)
            {
                T viewModel = CreateViewModel(aEntity);

                // A null from CreateViewModel is passed on, so the null reference error surfaces
                // inside the locked block.
                InsertViewModel(viewModel);

                return viewModel;
            }
        }

        protected void InsertViewModel(T aEntityViewModel)
        {
            lock (this)
            {
                // Nothing checks for an existing Id; inserting the same view model twice adds it
                // twice with two subscriptions.
                aEntityViewModel.PropertyChanged += viewModel_PropertyChanged;

                this.Add(aEntityViewModel);
            }
        }

        private void viewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        protected void RefreshView()
        {
        }

        /// <summary>
        /// Raises PropertyChanged for every public property so bindings refresh.
        /// </summary>
        protected void UpdateViewModel(T aViewModel)
        {
            // Every public property, inherited ones included, is announced; a view model with ten
            // public properties raises ten notifications.
            foreach (PropertyInfo property in aViewModel.GetType().GetProperties())
            {
                aViewModel.RaisePropertyChanged(property.Name);
            }
        }
        #endregion

        #region modifyed observable collections

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Only forwards to the base, so subscribers see the standard collection notifications.
            base.OnCollectionChanged(e);
        }
        #endregion

        #region filtered view

        public void SetViewFilter()
        {
        }

        /// <summary>
        /// add your view filter rules in this method
        /// </summary>
        /// <param name="aObject"></param>
        /// <returns></returns>
        protected virtual bool ViewFilter(object aObject)
        {
            // The default accepts every object.
            return true;
        }

        /// <summary>
        /// add your populate rules in this method
        /// </summary>
        /// <param name="aEntity"></param>
        /// <returns></returns>
        protected virtual bool PopulateFilter(BT aEntity)
        {
            // The default accepts every entity; the rule is applied only while populating, so
            // items already in the list are never re-checked.
            return true;
        }

        #endregion

        public virtual string FilterByTextToFind
        {
            get { return mFilterByTextToFind; }
            set
            {
                // Stored upper-cased, and null is ignored, so the filter value is never null.
                if (mFilterByTextToFind != null && value != null && mFilterByTextToFind != value.ToUpper())
                {
                    // For example, setting "abc" stores "ABC" and refreshes; setting "abc" again
                    // compares "ABC" to "ABC" and does nothing.
                    mFilterByTextToFind = value.ToUpper();
                    RefreshView();
                }
            }
        }

        #region conversion
        public List<BT> ToListBaseEntity()
        {
            // One entity per view model, in list order.
            return BaseEntityViewModelList.ToBaseEntityList<BT, T>(this);
        }
        #endregion

        #region disposing

        protected void ThrowIfDisposed()
        {
            // The message is the runtime type name, so subclasses report their own type.
            if (mDisposed)
                throw new ObjectDisposedException(GetType().ToString());
        }

        /// <summary>
        /// Dispose runs at most once; the flag is set even if Dispose(bool) throws.
        /// </summary>
        public void Dispose()
        {
            if (mDisposed)
                return;

            try
            {
                Dispose(true);
            }
            finally
            {
                mDisposed = true;
            }
        }

        /// <summary>
        /// Items are disposed but left in the collection and their PropertyChanged handlers stay
        /// attached.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (Object o in this)
                {
                    if (o is IDisposable)
                        (o as IDisposable).Dispose();
                }
            }
        }
        #endregion
    }

    public static class BaseEntityViewModelList
    {
        /// <summary>
        /// Taking any IEnumerable lets callers convert other view model sequences, not only this
        /// list type.
        /// </summary>
        public static List<BT2> ToBaseEntityList<BT2, T2>(IEnumerable<T2> Src)
            where BT2 : BaseItem, new()
            where T2 : BaseItemViewModel<BT2>
        {
            List<BT2> aRet = new List<BT2>();

            foreach (T2 item in Src)
            {
                // A null BaseItem is added as it is, keeping the result the same length and order
                // as Src.
                aRet.Add(item.BaseItem);
            }

            return aRet;
        }
    }
}
