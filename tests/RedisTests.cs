using Valbeto.Evolution.Redis;
using Valbeto.Evolution.Redis.Service;
using Xunit;

namespace Valbeto.Tests
{
    public class RedisTests
    {
        [Fact]
        public void Configuration_without_host_leaves_plugin_unconfigured()
        {
            var plugin = new RedisPlugin(RedisServiceLocator.Services.Get<IRedisConfiguration>());
            Assert.False(plugin.IsConfigured);
        }
    }
}
