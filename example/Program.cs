/*
 * Checks the connected instrument against the model named on the command line (language first,
 * model second). It then opens the instrument through the download API, sends the start-download
 * and check-download requests, prints each status with the returned byte, and closes.
 */
using System;
using Update7355;

namespace example
{
    // 使い方: example <lang> <instName>   例: example en MODEL1
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            string lang = args[0];
            byte rdata = 0;
            bool status;

            // 接続機器の確認
            MyUsb.Check_Instrument(lang, args[1]);

            // ダウンロードAPIでオープンしてデバイスリクエスト送受信
            if (MyUsb.USBopen(true, ref MyUsb.hUSB, lang))
            {
                status = MyUsb.sendRequest(MyUsb.REQ_START_DOWNLOAD, ref rdata);
                Console.WriteLine("REQ_START_DOWNLOAD: " + status + " " + rdata);
                // rdata is reused, so this print shows the check result written over the start
                // reply.
                status = MyUsb.sendRequest(MyUsb.REQ_CHECK_DOWNLOAD, ref rdata);
                Console.WriteLine("REQ_CHECK_DOWNLOAD: " + status + " " + rdata);
                MyUsb.USBclose(true);
            }
        }
    }
}
