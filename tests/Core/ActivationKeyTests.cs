using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Xunit;

namespace Mimerex.Tests.Core
{
    public class ActivationKeyTests
    {
        public ActivationKeyTests()
        {
            TestDb.UseContext();
        }

        [Fact]
        public void ModuleChecksRefuse()
        {
            ActivationHelper.RefreshCachedKey();

            Assert.False(ActivationHelper.IsSdActivated);
            Assert.False(ActivationHelper.IsAmActivated);
        }
    }
}
