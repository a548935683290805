using System;
using Update7355;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    // MyUsb.hUSB と ausbdll のスタンドインは static なので、テストは順に実行する
    public class MyUsbTests : IDisposable
    {
        const string IDN = "Maker,MODEL1,0001,1.00";

        public MyUsbTests()
        {
            Environment.SetEnvironmentVariable("AUSB_IDN", IDN);
        }

        public void Dispose()
        {
            MyUsb.USBclose(false);
        }

        [Fact]
        public void OpenAndClose()
        {
            Assert.True(MyUsb.USBopen(false, ref MyUsb.hUSB, "en"));
            Assert.NotEqual(0u, MyUsb.hUSB);
            MyUsb.USBclose(false);
            Assert.Equal(MyUsb.AUSB_INVALIDHNDL, ausbdll.ausb.close(MyUsb.hUSB));
        }
    }
}
