/*
 * Serializes a Config with XmlUtil, deserializes it back, and checks its name, its port and its
 * hosts list.
 */
using System.Collections.Generic;
using Xunit;

public class XmlUtilTests
{
    public class Config
    {
        public string name;
        public int port;
        /// <summary>
        /// Initialized here so that the test can add hosts right after construction.
        /// </summary>
        public List<string> hosts = new List<string>();
    }

    [Fact]
    public void AnObjectSerializesAndDeserializesBackEqual()
    {
        Config config = new Config() { name = "gate", port = 9100 };
        config.hosts.Add("127.0.0.1");

        Config back = (Config)XmlUtil.deserializeObject(typeof(Config), XmlUtil.serializeObject(config));

        Assert.Equal("gate", back.name);
        Assert.Equal(9100, back.port);
        Assert.Equal(new[] { "127.0.0.1" }, back.hosts);
    }
}
