/*
 * Keeps one MemoryCache per cached reference type, reached through a per-type singleton, with
 * helpers that store items under absolute, sliding or no expiration. Each type's constructor
 * registers an action that swaps in a fresh cache with the same name. Reset runs every registered
 * action, so it clears all types whose instance has been created, not only T.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Caching;

namespace VALRELIO.Services.AccessGate.Common
{
    /// <summary>
    /// 过期方式
    /// </summary>
    public enum ExpireType
    {
        /// <summary>到达指定分钟后过期</summary>
        Absolute,
        /// <summary>不缓存，立即过期</summary>
        Now,
        /// <summary>指定分钟内未访问则过期</summary>
        Min,
        /// <summary>不过期</summary>
        Never
    }

    /// <summary>
    /// 按类型分开的内存缓存
    /// </summary>
    public class CacheManager<T> where T : class
    {
        private static readonly CacheManager<T> instance = new CacheManager<T>();

        private static MemoryCache cache = new MemoryCache(typeof(T).FullName);

        private CacheManager()
        {
            lock (CacheManager.Resets)
            {
                CacheManager.Resets.Add(() =>
                {
                    // The static field is replaced before the old cache is disposed, and the
                    // lambda reads the field only when it runs, so later Get and Set calls use the
                    // new cache.
                    MemoryCache old = cache;
                    cache = new MemoryCache(old.Name);
                    old.Dispose();
                });
            }
        }

        public static CacheManager<T> Instance
        {
            get { return instance; }
        }

        public T Get(string key)
        {
            // Returns null both for a missing key and for an entry that is not a T.
            return cache.Get(key) as T;
        }

        /// <summary>
        /// 缓存对象，null 不缓存
        /// </summary>
        public void Set(string key, T value, double minutes = 1, ExpireType expireType = ExpireType.Absolute)
        {
            // Null values and ExpireType.Now store nothing. Never sets no expiration, so the item
            // stays until Reset, or until MemoryCache removes it under memory pressure.
            if (value == null || expireType == ExpireType.Now) return;
            var policy = new CacheItemPolicy();
            if (expireType == ExpireType.Absolute) policy.AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(minutes);
            // With sliding expiration of 5 minutes, an item read every 4 minutes never expires.
            if (expireType == ExpireType.Min) policy.SlidingExpiration = TimeSpan.FromMinutes(minutes);
            cache.Set(key, value, policy);
        }

        /// <summary>
        /// 缓存对象，到期或移除时调用回调
        /// </summary>
        public void Set(string key, T value, TimeSpan expire, CacheEntryRemovedCallback removedCallback)
        {
            if (value == null) return;
            cache.Set(key, value, new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.Now.Add(expire), RemovedCallback = removedCallback });
        }

        /// <summary>
        /// 清空所有类型的缓存
        /// </summary>
        public static void Reset()
        {
            lock (CacheManager.Resets)
            {
                CacheManager.Resets.ForEach(a => a());
            }
        }
    }

    /// <summary>
    /// 所有类型缓存的清空动作
    /// </summary>
    internal static class CacheManager
    {
        internal static readonly List<Action> Resets = new List<Action>();
    }
}
