/*
 * xUnit tests that drive MyUsb against the ausb layer, whose instrument reply comes from AUSB_IDN
 * set in the constructor. A Windows Forms timer finds open forms carrying a private msgbox_text
 * field, records "caption|text" in boxes and closes them with answer, so message boxes never block
 * and their content can be asserted. Dispose stops the timer and calls USBclose(false), so the
 * static hUSB and open state do not carry into the next test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Update7355;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    // MyUsb.hUSB と ausbdll のスタンドインは static なので、テストは順に実行する
    public class MyUsbTests : IDisposable
    {
        /// <summary>
        /// CheckInstrument expects MODEL1 to match this reply and MODEL2 not to.
        /// </summary>
        const string IDN = "Maker,MODEL1,0001,1.00";

        // テスト中に出たメッセージボックス "キャプション|テキスト"。タイマーが answer で閉じる
        List<string> boxes = new List<string>();
        DialogResult answer = DialogResult.OK;
        /// <summary>
        /// A Forms timer ticks only while a message loop runs, and a modal box runs one, so ticks
        /// arrive while a box is shown.
        /// </summary>
        Timer timer = new Timer();

        public MyUsbTests()
        {
            // open reads this variable on every call, so a test can clear it to have no
            // instrument.
            Environment.SetEnvironmentVariable("AUSB_IDN", IDN);
            timer.Interval = 50;
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    // Checking for DialogResult.None keeps a box from being recorded twice if
                    // another tick comes before it closes.
                    if (text != null && f.Visible && f.DialogResult == DialogResult.None)
                    {
                        boxes.Add(f.Text + "|" + text.GetValue(f));
                        // Setting DialogResult on a modal form closes it and hands this value to
                        // the code that showed it.
                        f.DialogResult = answer;
                    }
                }
            };
            timer.Start();
        }

        public void Dispose()
        {
            timer.Dispose();
            MyUsb.USBclose(false);
        }

        [Fact]
        public void OpenAndClose()
        {
            Assert.True(MyUsb.USBopen(false, ref MyUsb.hUSB, "en"));
            Assert.NotEqual(0u, MyUsb.hUSB);
            MyUsb.USBclose(false);
            // Closing the same handle again gives AUSB_INVALIDHNDL, showing the first close went
            // through.
            Assert.Equal(MyUsb.AUSB_INVALIDHNDL, ausbdll.ausb.close(MyUsb.hUSB));
            Assert.Empty(boxes);
        }

        [Fact]
        public void OpenAndCloseDownloadApi()
        {
            Assert.True(MyUsb.USBopen(true, ref MyUsb.hUSB, "en"));
            MyUsb.USBclose(true);
            Assert.Equal(MyUsb.AUSB_INVALIDHNDL, ausbdll.ausb.dlclose(MyUsb.hUSB));
            Assert.Empty(boxes);
        }

        [Fact]
        public void SendCommand()
        {
            string buff = "";
            uint size = 0;
            Assert.True(MyUsb.USBopen(false, ref MyUsb.hUSB, "en"));
            Assert.Equal(MyUsb.AUSB_OK, MyUsb.USBsend("*IDN?", "en"));
            Assert.Equal(MyUsb.AUSB_OK, ausbdll.ausb.read(MyUsb.hUSB, ref buff, ref size, 256));
            Assert.Equal(IDN, buff);
            Assert.Empty(boxes);
        }

        [Fact]
        public void SendRequests()
        {
            byte rdata = 0;
            Assert.True(MyUsb.USBopen(true, ref MyUsb.hUSB, "en"));
            // The status byte is 0 before start-download and 1 after, since open resets the
            // download flag.
            Assert.True(MyUsb.sendRequest(MyUsb.REQ_CHECK_DOWNLOAD, ref rdata));
            Assert.Equal(0, rdata);
            Assert.True(MyUsb.sendRequest(MyUsb.REQ_START_DOWNLOAD, ref rdata));
            Assert.Equal(1, rdata);
            Assert.True(MyUsb.sendRequest(MyUsb.REQ_CHECK_DOWNLOAD, ref rdata));
            Assert.Equal(1, rdata);
            MyUsb.USBclose(true);
        }

        [Fact]
        public void CheckInstrument()
        {
            MyUsb.Check_Instrument("en", "MODEL1");
            // A matching MODEL1 shows only the driver notice; MODEL2 adds another box and then the
            // mismatch, taking the count from 1 to 3.
            Assert.Equal(new[] { "ドライバの確認|ADC計測器USBドライバがインストールされていない可能性があります。" }, boxes);
            MyUsb.Check_Instrument("en", "MODEL2");
            Assert.Equal(3, boxes.Count);
            Assert.Equal("接続機器の確認|接続された機器はMODEL2ではありません。確認してください。", boxes[2]);

            // Cancel で終了を求めたら、機器をオープンせずに戻る
            uint h = MyUsb.hUSB;
            // With Cancel answered, an unchanged hUSB and a single extra box show Check_Instrument
            // returned before opening.
            answer = DialogResult.Cancel;
            MyUsb.Check_Instrument("en", "MODEL1");
            Assert.Equal(h, MyUsb.hUSB);
            Assert.Equal(4, boxes.Count);
            Application.DoEvents(); // Application.Exit の終了要求をここで処理し、次のテストに残さない
        }

        [Fact]
        public void StringToBytes()
        {
            byte[] b = new byte[5];
            MyUsb.String2Byte("*IDN?", ref b);
            Assert.Equal(new byte[] { 0x2A, 0x49, 0x44, 0x4E, 0x3F }, b);
        }

        [Fact]
        public void OpenWithNoInstrumentShowsErrorInLanguage()
        {
            // With AUSB_IDN cleared, open fails with code 3 for both APIs, and each error box uses
            // the language passed, en or ja.
            Environment.SetEnvironmentVariable("AUSB_IDN", null);
            Assert.False(MyUsb.USBopen(false, ref MyUsb.hUSB, "en"));
            Assert.False(MyUsb.USBopen(true, ref MyUsb.hUSB, "ja"));
            Assert.Equal(new[] {
                "Error|3 : There is no device with the specified USB ID.\nConfirm the setting of USB ID.\n",
                "エラー|3 : 指定したUSB IDのデバイスがありません\nUSB IDの設定を確認してください。\n" }, boxes);
        }

        [Fact]
        public void OpenTwiceFails()
        {
            Assert.True(MyUsb.USBopen(false, ref MyUsb.hUSB, "en"));
            // The first handle is still open, so the second open gets code 4.
            Assert.False(MyUsb.USBopen(false, ref MyUsb.hUSB, "en"));
            Assert.StartsWith("Error|4 : The device with the specified USB ID is already open.", Assert.Single(boxes));
        }

        [Fact]
        public void SendAfterCloseFails()
        {
            Assert.True(MyUsb.USBopen(false, ref MyUsb.hUSB, "en"));
            MyUsb.USBclose(false);
            Assert.Equal(MyUsb.AUSB_INVALIDHNDL, MyUsb.USBsend("*IDN?", "en"));
            Assert.StartsWith("Error|6 : Invalid handle specified.", Assert.Single(boxes));
        }

        [Fact]
        public void RequestFailsWithRdata99()
        {
            byte rdata = 0;
            // Request code 3 is not a defined request, and the second call runs without an open
            // handle; both return false and set rdata to 99.
            Assert.False(MyUsb.sendRequest(3, ref rdata));
            Assert.Equal(99, rdata);
            rdata = 0;
            Assert.False(MyUsb.sendRequest(MyUsb.REQ_CHECK_DOWNLOAD, ref rdata));
            Assert.Equal(99, rdata);
        }
    }
}
