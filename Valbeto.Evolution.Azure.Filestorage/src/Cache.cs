/*
 * Wraps the cache service so the loader runs only on a miss, with each result stored in a private
 * wrapper type.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Valbeto.Evolution.Extensibility.Caching.Version1;

namespace Valbeto.Evolution.Azure.Filestorage
{
	public static class Cache
    {
		/// <summary>
		/// The wrapper is never null, so a null loader result is cached too and not reloaded on
		/// every call.
		/// </summary>
		private class CacheWrapper<T>
		{
			public readonly T Value;

			public CacheWrapper(T value)
			{
				Value = value;
			}
		}

		public static T GetOrAddToCache<T>(string key, Func<T> loader, CacheScope cacheScope) where T : class
		{
			var item = CacheService.Get(key, cacheScope) as CacheWrapper<T>;
			if (item == null)
			{
				item = new CacheWrapper<T>(loader());
				CacheService.Put(key, item, cacheScope);
			}
			return item.Value;
		}

		public static void Remove(string key, CacheScope cacheScope)
		{
			CacheService.Remove(key, cacheScope);
		}
	}
}
