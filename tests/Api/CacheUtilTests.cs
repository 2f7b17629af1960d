using Mimerex.API.Utils;
using Xunit;

namespace Mimerex.Tests.Api
{
    public class CacheUtilTests
    {
        [Fact]
        public void CachedItemIsCreatedOnceUntilRemoved()
        {
            int created = 0;
            string key = "CacheUtilTests." + System.Guid.NewGuid();

            Assert.Equal(1, CacheUtil.GetOrCreateCachedItem(key, () => ++created, 5));
            Assert.Equal(1, CacheUtil.GetOrCreateCachedItem(key, () => ++created, 5));

            CacheUtil.RemoveItem(key);
            Assert.Equal(2, CacheUtil.GetOrCreateCachedItem(key, () => ++created, 5));
        }
    }
}
