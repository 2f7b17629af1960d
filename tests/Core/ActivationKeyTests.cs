using Mimerex.ActivationKey;
using Mimerex.General;
using Xunit;

namespace Mimerex.Tests.Core
{
    public class ActivationKeyTests
    {
        [Fact]
        public void ModuleCheckRefuses()
        {
            var key = new Mimerex.ActivationKey.ActivationKey();

            Assert.Throws<ActivationKeyException>(() => key.LoadKey("any key text"));
            Assert.False(key.CheckModuleValidity(ModuleCodes.SD));
        }
    }
}
