// Stand-in for the vendor's ausb.dll wrapper and for the instrument behind it, which can't be
// had here. Only the calls that MyUsb makes, in the forms it makes them; results are MyUsb's
// AUSB_* codes. The instrument is set by the environment variable AUSB_IDN, read when it is
// opened: its reply to "*IDN?". Unset or empty, no instrument is connected.
using System;

namespace ausbdll
{
    public static class ausb
    {
        const int AUSB_OK = 0;
        const int AUSB_NOTREADY = 2;
        const int AUSB_NOTARG = 3;
        const int AUSB_MULTIOPEN = 4;
        const int AUSB_INVALIDHNDL = 6;
        const int AUSB_SIZEOVER = 7;
        const int AUSB_TIMEOUT = 8;
        const int AUSB_STALL = 10;

        static bool started;
        static uint hOpen; // 0: nothing open
        static uint hLast;
        static string idn = "";
        static string reply = "";
        static bool download;

        // ドライバ開始/終了
        public static int start(int mode)
        {
            started = true;
            return AUSB_OK;
        }

        public static int end()
        {
            started = false;
            hOpen = 0;
            return AUSB_OK;
        }

        // オープン
        public static int open(ref uint hndl, int id)
        {
            if (!started)
            {
                return AUSB_NOTREADY;
            }
            idn = Environment.GetEnvironmentVariable("AUSB_IDN") ?? "";
            if (idn == "")
            {
                return AUSB_NOTARG;
            }
            if (hOpen != 0)
            {
                return AUSB_MULTIOPEN;
            }
            hOpen = ++hLast;
            hndl = hOpen;
            reply = "";
            download = false;
            return AUSB_OK;
        }

        // クローズ
        public static int close(uint hndl)
        {
            if (hndl == 0 || hndl != hOpen)
            {
                return AUSB_INVALIDHNDL;
            }
            hOpen = 0;
            return AUSB_OK;
        }

        public static int dlstart(int mode) { return start(mode); }
        public static int dlend() { return end(); }
        public static int dlopen(ref uint hndl, int id) { return open(ref hndl, id); }
        public static int dlclose(uint hndl) { return close(hndl); }

        // コマンド送信: 機器は "*IDN?" にだけ応答する
        public static int write(uint hndl, string cmd)
        {
            if (hndl == 0 || hndl != hOpen)
            {
                return AUSB_INVALIDHNDL;
            }
            reply = (cmd == "*IDN?") ? idn : "";
            return AUSB_OK;
        }

        // 応答受信: 最大 max バイト
        public static int read(uint hndl, ref string buff, ref uint size, int max)
        {
            if (hndl == 0 || hndl != hOpen)
            {
                return AUSB_INVALIDHNDL;
            }
            buff = (reply.Length > max) ? reply.Substring(0, max) : reply;
            size = (uint)buff.Length;
            reply = reply.Substring(buff.Length);
            return (size == 0) ? AUSB_TIMEOUT : AUSB_OK;
        }

        // デバイスリクエスト: setup は bmRequestType, bRequest, wValue, wIndex, wLength (下位バイトが先)
        public static int cntwrt(ref uint hndl, ref byte[] setup, ref uint length, ref byte[] data)
        {
            if (hndl == 0 || hndl != hOpen)
            {
                return AUSB_INVALIDHNDL;
            }
            uint wLength = (uint)(setup[6] + setup[7] * 0x100);
            if (wLength != length || wLength > data.Length)
            {
                return AUSB_SIZEOVER;
            }
            if (setup[0] != 0xC1)
            {
                return AUSB_STALL;
            }
            switch (setup[1])
            {
                case 0xF0: // ダウンロード開始
                    download = true;
                    data[0] = 1;
                    return AUSB_OK;
                case 0xF1: // ダウンロード状況
                    data[0] = (byte)(download ? 1 : 0);
                    return AUSB_OK;
            }
            return AUSB_STALL;
        }
    }
}
