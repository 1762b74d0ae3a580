using System;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Loggers;
using Xunit;

namespace Kiwi.Client.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void MessagesBeforeDeviceIsSet_AreReplayedInOrderWithDelayedPrefix()
        {
            var memory = new LogDeviceWithMemory();
            var logger = new Logger(memory);
            logger.LogClientMsg(this, LogCriteria.Type.Info, "first");
            logger.LogClientMsg(typeof(LoggerTests), LogCriteria.Type.Error, "second");

            var device = new MemoryLogDevice();
            memory.SetLogDevice(device);
            logger.LogClientMsg(this, LogCriteria.Type.Info, "third");

            var messages = device.Messages;
            Assert.Equal(3, messages.Count);
            Assert.Matches(@"^\[delayed [^\]]+\] LoggerTests(\(\S+\))?: first$", messages[0]);
            Assert.Matches(@"^\[delayed [^\]]+\] Type - LoggerTests: second$", messages[1]);
            Assert.Matches(@"^LoggerTests(\(\S+\))?: third$", messages[2]);
        }
    }
}
