/*
 * Hands out Provider instances, each caching remoting proxies for service interfaces over one
 * ZServiceHostClient. ZServicePool keeps up to a fixed number of PoolItem providers and spreads
 * callers across them by use counts; a caller releases an item by disposing it, which only lowers
 * the counts. The Items list is replaced rather than modified when it grows or is cleared, so
 * readers can scan a snapshot without locking. A reader-writer lock keeps releases apart from
 * growth. While the pool is closing, callers get a standalone Provider instead.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Threading;

using DMF.Config;

using ZvitInterface;

using ZvitShared;
using ZvitShared.Config;

namespace ZvitShared.Mechanics.AutomaticProcessing.Services
{
    public class Provider : IDisposable
    {
        /// <summary>
        /// One wrapped proxy per requested interface type, created on first request; null before
        /// first use and after disposal.
        /// </summary>
        Dictionary<Type, object> _Services;
        ZServiceHostClient _ServiceHost;

        public T GetService<T>()
            where T : class
        {
            return GetService<T>(false);
        }

        /// <summary>
        /// Runs under lock(this), so concurrent callers on one provider build each proxy only once.
        /// With restart true, every cached proxy and the host client are disposed first, so the
        /// caller gets fresh ones. The cached object is returned with as, which gives null if it is
        /// not a T.
        /// </summary>
        public T GetService<T>(bool restart)
            where T : class
        {
            lock (this)
            {
                if (restart)
                    _Dispose();

                Type type = typeof(T);
                if (_Services == null)
                    _Services = new Dictionary<Type, object>();

                object obj;
                if (!_Services.TryGetValue(type, out obj))
                {
                    if (_ServiceHost == null)
                        _ServiceHost = new ZServiceHostClient();

                    // All proxies of one provider share its single host client.
                    RestartProxy<T> rp = new RestartProxy<T>(_ServiceHost);
                    obj = rp.Wrap();
                    _Services.Add(type, obj);
                }

                return obj as T;
            }
        }

        public virtual void Dispose()
        {
            _Dispose();
        }

        void _Dispose()
        {
            // Only in-AppDomain IDisposable items whose type lies outside the Castle.Proxies
            // namespace are disposed; the others are simply dropped along with the dictionary.
            if (_Services != null)
                foreach (object item in _Services.Values)
                    if (!RemotingServices.IsObjectOutOfAppDomain(item))
                        if (item.GetType().Namespace != "Castle.Proxies")
                            if (item is IDisposable)
                                ((IDisposable)item).Dispose();

            if (_ServiceHost != null)
                try
                {
                    _ServiceHost.Dispose();
                }
                catch (Exception ex)
                {
                    // Host disposal errors are logged and swallowed, so the fields are still reset
                    // below.
                    Logger.LogException("PdfConvertServiceController.Dispose", ex);
                }

            // Nulling both fields lets the next GetService call rebuild everything from scratch.
            _ServiceHost = null;
            _Services = null;
        }
    }

    public class PoolItem : Provider
    {
        ZServicePool _Pool;
        /// <summary>
        /// Number of current holders of this item; GetProvider compares it and changes it with
        /// Interlocked calls.
        /// </summary>
        public int UseCnt;
        /// <summary>
        /// Position of the item in the pool list when it was added.
        /// </summary>
        public int Index;

        /// <summary>
        /// A using block around the result of GetProvider therefore hands the item back to the
        /// pool.
        /// </summary>
        public override void Dispose()
        {
            // возвращает элемент в пул, не выполняя очистку ресурсов.
            _Pool.SetIsFree(this);
        }

        public void BaseDispose()
        {
            // спциально, удаляем все службы
            base.Dispose();
        }

        public PoolItem(ZServicePool pool)
        {
            _Pool = pool;
        }
    }


    public class ZServicePool
    {
        public static ZServicePool GlobalInstance
        {
            get { return _GlobalInstance; }
        }

        /// <summary>
        /// Machines with fewer than 4 processors get 4 items; otherwise the pool gets half the
        /// processor count. So 2 processors give 4, 4 give 2, and 16 give 8.
        /// </summary>
        static ZServicePool _GlobalInstance = new ZServicePool(Environment.ProcessorCount < 4 ? 4 : Environment.ProcessorCount / 2);

        int _MaxPoolSize;
        /// <summary>
        /// Total holders across all items, which GetProvider uses to judge each item's fair share.
        /// </summary>
        int _AllUsers = 0;

        List<PoolItem> Items = new List<PoolItem>();
        bool _IsClosing;
        ReaderWriterLock _PoolExtensionSync = new ReaderWriterLock();

        public ZServicePool(int maxPoolSize)
        {
            _MaxPoolSize = maxPoolSize;
        }

        public void SetIsFree(PoolItem item)
        {
            // Releases may run concurrently with each other, but not while the writer lock is held
            // to add an item.
            _PoolExtensionSync.AcquireReaderLock(-1);
            try
            {
                Interlocked.Decrement(ref _AllUsers);
                Interlocked.Decrement(ref item.UseCnt);
            }
            finally
            {
                _PoolExtensionSync.ReleaseReaderLock();
            }
        }

        public void OpenPool()
        {
            _IsClosing = false;
        }

        public void ClosePool()
        {
            // Set before disposal, so GetProvider stops handing out items while they are torn
            // down.
            _IsClosing = true;

            foreach (PoolItem service in Items)
                service.BaseDispose();

            Items = new List<PoolItem>();
        }

        public Provider GetProvider()
        {
            PoolItem service = null;
            int lastIndex = 0;

            // lastIndex stays 0, so every scan starts at the first item and wraps around once.
            while (!_IsClosing)
            {
                List<PoolItem> items = Items; // возможно асинхронное изменение
                int itemCnt = items.Count;
                int _Index = 0;

                if (itemCnt > 0)
                {
                    int usingCnt;
                    int minIndex = -1;
                    int minCnt = int.MaxValue;

                    do
                    {
                        usingCnt = items[_Index].UseCnt;
                        if (usingCnt < minCnt)
                        {
                            minCnt = usingCnt;
                            minIndex = _Index;
                        }
                        int all = _AllUsers;
                        // An item is taken at once when nobody holds any item, or when its count
                        // is below (itemCnt + 1) / all in integer division. Example: 3 items and 2
                        // holders give 4 / 2 = 2, so items with 0 or 1 holders qualify; 3 items
                        // and 5 holders give 0, so none qualifies.
                        if (all == 0 || usingCnt < (itemCnt + 1) / all)
                            if (Interlocked.CompareExchange(ref items[_Index].UseCnt, usingCnt + 1, usingCnt) == usingCnt)
                            {
                                Interlocked.Increment(ref _AllUsers);
                                // CompareExchange claims the item only if no other thread changed
                                // its count since it was read; a lost race moves the scan on.
                                return items[_Index];
                            }
                        _Index = ++_Index % itemCnt;

                    } while (_Index != lastIndex);

                    // When the snapshot is at full size, the least-used item seen is claimed; if
                    // that race is lost as well, the outer loop scans again.
                    if (itemCnt == _MaxPoolSize && minIndex > -1)
                    {
                        usingCnt = items[minIndex].UseCnt;
                        if (Interlocked.CompareExchange(ref items[minIndex].UseCnt, usingCnt + 1, usingCnt) == usingCnt)
                        {
                            Interlocked.Increment(ref _AllUsers);
                            return items[minIndex];
                        }
                    }
                }

                itemCnt = items.Count;
                if (itemCnt < _MaxPoolSize)
                {
                    try
                    {
                        _PoolExtensionSync.AcquireWriterLock(-1);
                        // пул уже расширен другим потоком, повторяем поиск
                        if (Items.Count > itemCnt)
                            continue;

                        // Another thread grew the list after the snapshot, so continue releases
                        // the writer lock through finally and rescans.
                        service = new PoolItem(this);
                        // The new item starts with one holder, the caller.
                        service.UseCnt++;
                        Interlocked.Increment(ref _AllUsers);
                        service.Index = Items.Count;

                        // Copy and swap, so threads still scanning the old list are not disturbed.
                        List<PoolItem> newItems = new List<PoolItem>(Items);
                        newItems.Add(service);
                        Items = newItems;
                    }
                    finally
                    {
                        _PoolExtensionSync.ReleaseWriterLock();
                    }

                    return service;
                }
            }

            return new Provider();
        }
    }
}
