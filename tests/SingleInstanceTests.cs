using System;
using System.Threading;
using LoggerLibrary;
using Xunit;

namespace Tests
{
    public class SingleInstanceTests
    {
        class App : SingleInstance.ISingleInstanceApp
        {
            public readonly AutoResetEvent Shown = new AutoResetEvent(false);
            public bool IsExiting { get; set; }
            public void FatalError(string errorMessage) { throw new Exception(errorMessage); }
            public void ShowMainWindow() { Shown.Set(); }
        }

        // Named objects are shared inside one process under Mono, so two instances here stand
        // for two processes on Windows.
        [Fact]
        public void ASecondInstanceIsRefusedAndAsksTheFirstToShowItsWindow()
        {
            string lockName = "Test_" + Guid.NewGuid();
            var logger = new Logger("SingleInstanceTests");
            var primary = new App();
            var first = new SingleInstance.SingleInstance(primary, lockName, logger);
            Assert.True(first.Execute(false));

            Assert.False(new SingleInstance.SingleInstance(new App(), lockName, logger).Execute(false));
            Assert.True(primary.Shown.WaitOne(2000));

            // An --autoupdate start leaves quietly.
            Assert.False(new SingleInstance.SingleInstance(new App(), lockName, logger).Execute(true));
            Assert.False(primary.Shown.WaitOne(1000));

            // Once exiting, the primary answers no more requests.
            primary.IsExiting = true;
            Assert.False(new SingleInstance.SingleInstance(new App(), lockName, logger).Execute(false));
            Assert.False(primary.Shown.WaitOne(1000));

            first.Cleanup();
            var next = new SingleInstance.SingleInstance(new App(), lockName, logger);
            Assert.True(next.Execute(false));
            next.Cleanup();
        }
    }
}
