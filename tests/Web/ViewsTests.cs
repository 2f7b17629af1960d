using Xunit;

namespace Mimerex.Tests.Web
{
    public class ViewsTests
    {
        /// <summary>Every view of the site compiles as the site compiles it (a view that doesn't fails here, not on its first request).</summary>
        [Fact]
        public void EveryViewCompiles()
        {
            var results = SiteViews.CompileAll(out _);
            Assert.False(results.Errors.HasErrors, SiteViews.Errors(results));
        }
    }
}
