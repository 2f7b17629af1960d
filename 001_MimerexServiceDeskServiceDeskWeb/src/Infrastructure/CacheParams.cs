/*
 * Provides named cache-busting numbers. Each parameter returns a random integer kept in the shared
 * cache under "CacheParam_" plus its name. The number stays the same until InvalidateCache removes
 * the entry, and then the next read draws a new one.
 */
using Mimerex.API.Utils;
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
  public static class CacheParams
  {
    public static readonly ICacheParam SectionIcons = new CacheParam("SectionIcons");
    public static readonly ICacheParam ObjectIcons = new CacheParam("ObjectIcons");
    public static readonly ICacheParam MainPageBackground = new CacheParam("MainPageBackground");
    public static readonly ICacheParam Logo = new CacheParam("Logo");
    public static readonly ICacheParam CustomTheme = new CacheParam("CustomTheme");

    private class CacheParam : ICacheParam
    {
      private const string cacheIdPrefix = "CacheParam_";
      private static Random randomInstance = new Random();

      private readonly string cacheId;

      public CacheParam(string name)
      {
        this.cacheId = cacheIdPrefix + name;
      }

      /// <summary>
      /// On a cache miss, randomInstance.Next draws a new non-negative value, which is stored with
      /// 4320 as the lifetime argument.
      /// </summary>
      public int Value => CacheUtil.GetOrCreateCachedItem<int>(cacheId, randomInstance.Next, 4320);

      public void InvalidateCache()
      {
        CacheUtil.RemoveItem(cacheId);
      }
    }

    public interface ICacheParam
    {
      int Value { get; }
      void InvalidateCache();
    }
  }
}
