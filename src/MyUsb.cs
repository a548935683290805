/*
 * Wraps a USB driver library, reached through ausbdll.ausb, for a Windows Forms updater. It starts
 * the driver and opens a device, sends text commands, issues control requests that report download
 * state, and closes again, showing a message box for each failure code. The transfers share the
 * static handle hUSB, which USBopen fills and USBclose releases. A caller therefore opens first,
 * then calls USBsend or sendRequest, and closes with the same isDLAPI flag it opened with. Error
 * text is English when lang is "en" and Japanese for any other value, and Check_Instrument chains
 * these steps to confirm that the driver is usable and the attached device names itself as
 * expected.
 */
using System;
using System.Windows.Forms;

namespace Update7355
{
    public static class MyUsb
    {
        /// <summary>
        /// Request codes accepted by sendRequest; any other value makes it return false without a
        /// transfer.
        /// </summary>
        public const short REQ_START_DOWNLOAD = 1;
        public const short REQ_CHECK_DOWNLOAD = 2;


        /// <summary>
        /// Result codes returned by the driver calls; 0 means success, and USBopen and USBsend
        /// choose their message text by comparing against these values.
        /// </summary>
        public const short AUSB_OK = 0;
        public const short AUSB_INITNG = 1;
        public const short AUSB_NOTREADY = 2;
        public const short AUSB_NOTARG = 3;
        public const short AUSB_MULTIOPEN = 4;
        public const short AUSB_MULTIOPEN2 = 5;
        public const short AUSB_INVALIDHNDL = 6;
        public const short AUSB_SIZEOVER = 7;
        public const short AUSB_TIMEOUT = 8;
        public const short AUSB_CANTCLOSE = 9;
        public const short AUSB_STALL = 10;
        public const short AUSB_MEMINSUFF = 11;

        /// <summary>
        /// Handle shared by USBsend, sendRequest and USBclose; USBopen stores it and USBclose does
        /// not clear it.
        /// </summary>
        public static uint hUSB;
        /// <summary>
        /// Bit flags as powers of two, so they can be combined with |; for example UU_MASK_VENDOR |
        /// UU_MASK_PRODUCT gives 12.
        /// </summary>
        public const short UU_MASK_NO = 0;
        public const short UU_MASK_CLASS = 1;
        public const short UU_MASK_SUBCLASS = 2;
        public const short UU_MASK_VENDOR = 4;
        public const short UU_MASK_PRODUCT = 8;
        public const short UU_MASK_BCDDEVICE = 16;

        public const short INVALID_HANDLE_VALUE = -1;

        // Standard Device Requests
        public const short MYUSB_TRANS_DIR_IN = 0x80;
        /// <summary>
        /// These make up the bmRequestType byte of a USB setup packet: bit 7 is direction, bits 5
        /// and 6 the request type, and the low bits the recipient. For example 0x80 | (0x02
        /// &lt;&lt; 5) | 0x01 = 0x80 | 0x40 | 0x01 = 0xC1, the value sendRequest uses.
        /// </summary>
        public const short MYUSB_TRANS_DIR_OUT = 0x00;
        public const short MYUSB_TYPEOF_REQTYPE_STANDARD = 0x00;
        public const short MYUSB_TYPEOF_REQTYPE_CLASS = 0x01 << 5;
        public const short MYUSB_TYPEOF_REQTYPE_VENDOR = 0x02 << 5;

        public const short MYUSB_RECIPIENT_DEVICE = 0x00;
        public const short MYUSB_RECIPIENT_INTERFACE = 0x01;
        public const short MYUSB_RECIPIENT_ENDPOINT = 0x02;
        public const short MYUSB_RECIPIENT_OTHER = 0x04;

        /// <summary>
        /// Standard USB descriptor type codes; a device descriptor is 18 bytes and a configuration
        /// descriptor is 9 bytes.
        /// </summary>
        public const short DESCRIPTOR_TYPE_DEVICE = 0x01;
        public const short DESCRIPTOR_TYPE_CONFIGURATION = 0x02;
        public const short DESCRIPTOR_TYPE_STRING = 0x03;
        public const short DESCRIPTOR_TYPE_INTERFACE = 0x04;
        public const short DESCRIPTOR_TYPE_ENDPOINT = 0x05;
        public const short SIZE_OF_DEVDESCRIPTOR = 18;
        public const short SIZE_OF_CONFIGDESCRIPTOR = 9;

        /// <summary>
        /// Starts the driver and then opens the device into hUSB, using the dl-prefixed driver
        /// calls when isDLAPI is true and the plain ones otherwise. Returns true only when both
        /// steps return AUSB_OK. On either failure it shows a message box, calls USBclose with the
        /// same flag and returns false.
        /// </summary>
        public static bool USBopen(bool isDLAPI, ref uint hndl, string lang)
        {
            int err;

            //ドライバを初期化
            if (isDLAPI)
            {
                err = ausbdll.ausb.dlstart(0x3);// USBI/F, Interrupt/Bulk out/DeviceRequest in
                if (err != AUSB_OK)
                {
                    if (lang == "en")
                    {
                        MessageBox.Show(err.ToString() + " : Initialize Driver Error\nConfirm the settings of USB cable connection, I/F and USB ID.\nCheck if there are other devices connected via USB", "Error",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        MessageBox.Show(err.ToString() + " : ドライバを初期化できません\nUSBケーブルの接続、インターフェース、USB IDの設定を確認してください。\n他にUSBで接続中の機器がないか確認してください。", "エラー",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
					// USBclose ends the driver as well as closing hUSB, undoing the start before
					// returning false.
					USBclose(isDLAPI);
					return false;
                }
				// デバイスをオープン
				err = ausbdll.ausb.dlopen(ref hUSB, 1);
				if (err != AUSB_OK)
				{
					// Only NOTREADY, NOTARG and MULTIOPEN get their own text; every other nonzero
					// code, such as TIMEOUT (8), falls to the generic message.
					switch (err)
					{
						case AUSB_NOTREADY:// 初期化が行われていない
							if (lang == "en")
							{
								MessageBox.Show(err.ToString() + " : No device available to open.\nConfirm the setting of USB ID.\n", "Error",
									MessageBoxButtons.OK, MessageBoxIcon.Error); break; }
							else
							{
								MessageBox.Show(err.ToString() + " : オープンできるデバイスがありません\nUSB IDの設定を確認してください。\n", "エラー",
									MessageBoxButtons.OK, MessageBoxIcon.Error); break; }
						case AUSB_NOTARG: // ターゲットなし
							if (lang == "en")
							{
								MessageBox.Show(err.ToString() + " : There is no device with the specified USB ID.\nConfirm the setting of USB ID.\n", "Error",
									MessageBoxButtons.OK, MessageBoxIcon.Error); break; }
							else
							{
								MessageBox.Show(err.ToString() + " : 指定したUSB IDのデバイスがありません\nUSB IDの設定を確認してください。\n", "エラー",
									MessageBoxButtons.OK, MessageBoxIcon.Error); break; }
						case AUSB_MULTIOPEN: // 多重オープン
							if (lang == "en")
							{
								MessageBox.Show(err.ToString() + " : The device with the specified USB ID is already open.\nCheck if there are other devices connected via USB", "Error",
									MessageBoxButtons.OK, MessageBoxIcon.Error); break; }
							else
							{
								MessageBox.Show(err.ToString() + " : 指定したUSB IDのデバイスはすでにオープンされています\n他にUSBで接続中の機器がないか確認してください。", "エラー",
									MessageBoxButtons.OK, MessageBoxIcon.Error); break; }
						default: // 予期せぬエラー
							if (lang == "en")
							{
								MessageBox.Show(err.ToString() + " : Unexpected errors.", "Error",
									MessageBoxButtons.OK, MessageBoxIcon.Error); break; }
							else
							{
								MessageBox.Show(err.ToString() + " : 予期せぬエラーが発生しました。", "エラー",
									MessageBoxButtons.OK, MessageBoxIcon.Error); break; }
					}
					USBclose(isDLAPI);
					return false;
				}
			
            }
            else
            {
                // Same start-then-open sequence as the branch above, but through start, open,
                // close and end, so USBclose gets the matching false flag.
                err = ausbdll.ausb.start(0x3); // USBI/F, Interrupt/Bulk out/DeviceRequest in
                {
                    if (err != AUSB_OK)
                    {
                        if (lang == "en")
                        {
                            MessageBox.Show(err.ToString() + " : Initialize Driver Error\nConfirm the settings of USB cable connection, I/F and USB ID.\nCheck if there are other devices connected via USB", "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        else
                        {
                            MessageBox.Show(err.ToString() + " : ドライバを初期化できません\nUSBケーブルの接続、インターフェース、USB IDの設定を確認してください。\n他にUSBで接続中の機器がないか確認してください。", "エラー",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
						USBclose(isDLAPI);
						return false;
                    }
                }
                // オープン
    			err = ausbdll.ausb.open(ref hUSB, 1);
				if (err != AUSB_OK)
				{
					switch (err)
					{
						case AUSB_NOTREADY:// 初期化が行われていない
							if (lang == "en")
							{
								MessageBox.Show(err.ToString() + " : No device available to open.\nConfirm the setting of USB ID.\n", "Error",
									MessageBoxButtons.OK, MessageBoxIcon.Error); break; }
							else
							{
								MessageBox.Show(err.ToString() + " : オープンできるデバイスがありません\nUSB IDの設定を確認してください。\n", "エラー",
									MessageBoxButtons.OK, MessageBoxIcon.Error); break; }
						case AUSB_NOTARG: // ターゲットなし
							if (lang == "en")
							{
								MessageBox.Show(err.ToString() + " : There is no device with the specified USB ID.\nConfirm the setting of USB ID.\n", "Error",
									MessageBoxButtons.OK, MessageBoxIcon.Error); break; }
							else
							{
								MessageBox.Show(err.ToString() + " : 指定したUSB IDのデバイスがありません\nUSB IDの設定を確認してください。\n", "エラー",
									MessageBoxButtons.OK, MessageBoxIcon.Error); break; }
						case AUSB_MULTIOPEN: // 多重オープン
							if (lang == "en")
							{
								MessageBox.Show(err.ToString() + " : The device with the specified USB ID is already open.\nCheck if there are other devices connected via USB", "Error",
									MessageBoxButtons.OK, MessageBoxIcon.Error); break; }
							else
							{
								MessageBox.Show(err.ToString() + " : 指定したUSB IDのデバイスはすでにオープンされています\n他にUSBで接続中の機器がないか確認してください。", "エラー",
									MessageBoxButtons.OK, MessageBoxIcon.Error); break; }
						default: // 予期せぬエラー
							if (lang == "en")
							{
								MessageBox.Show(err.ToString() + " : Unexpected errors.", "Error",
									MessageBoxButtons.OK, MessageBoxIcon.Error); break; }
							else
							{
								MessageBox.Show(err.ToString() + " : 予期せぬエラーが発生しました。", "エラー",
									MessageBoxButtons.OK, MessageBoxIcon.Error); break; }
					}
					USBclose(isDLAPI);
					return false;
				}
			}

			return true;
        }

        /// <summary>
        /// Writes cmd as text over hUSB, so USBopen must have succeeded first. Returns the driver's
        /// code cast to short, 0 on success. Any nonzero code also shows a message box, with
        /// specific text for INVALIDHNDL and TIMEOUT and generic text otherwise, so the caller
        /// decides on a retry from the returned value.
        /// </summary>
        public static short USBsend(String cmd, string lang)
        {
            int er;
            // 送信コマンド
            er = ausbdll.ausb.write(hUSB, cmd);
            switch (er)
            {
                case AUSB_OK:
                    break; // 正常に送信できました
                case AUSB_INVALIDHNDL:
                    {
                        if (lang == "en")
                        {
                            MessageBox.Show(er.ToString() + " : Invalid handle specified.\nPlease try again.\n", "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        else
                        {
                            MessageBox.Show(er.ToString() + " : 指定したハンドル値がありません\nもう一度お試しください。\n", "エラー",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        break;
                    } // 不正なハンドルが指定されたため実行できない
                case AUSB_TIMEOUT:
                    {
                        if (lang == "en")
                        {
                            MessageBox.Show(er.ToString() + " : Timeout error.\nPlease try again\n", "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        else
                        {
                            MessageBox.Show(er.ToString() + " : タイムアウトエラーが発生しました\nもう一度お試しください。\n", "エラー",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        break;
                    } // タイムアウトエラーが発生
                default:
                    {
                        // 予期せぬエラー
                        if (lang == "en")
                        {
                            MessageBox.Show(er.ToString() + " : Unexpected errors.", "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        else
                        {
                            MessageBox.Show(er.ToString() + " : 予期せぬエラーが発生しました。", "エラー",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        break;
                    }
            }
            return (short)er;
        }

        // クローズ
        public static void USBclose(bool isDLAPI)
        {
            // isDLAPI must match the flag given to USBopen so that close and end pair with the
            // start and open calls that were made; the handle is closed before the driver is
            // ended.
            if (isDLAPI)
            {
                ausbdll.ausb.dlclose(hUSB);
                ausbdll.ausb.dlend();
            }
            else
            {
                ausbdll.ausb.close(hUSB);
                ausbdll.ausb.end();
            }
        }
        // ダウンロード状況取得
        public static bool sendRequest(short req, ref byte rdata)
        {
            // sendRequest sends a vendor control request on hUSB and returns true only when req is
            // known and the transfer returns AUSB_OK, in which case rdata holds the first reply
            // byte. The receive buffer holds 64 bytes, while both known requests ask for only
            // wLength = 1.
            byte[] setupPacket = new byte[8]; // 送信データ
            byte[] recvData = new byte[64]; // 受信データ
 			bool status;
			byte bRequestType = 0x00;
			byte bRequest = 0x00;
			int wValue = 0x0000;
			int wIndex = 0x0000;
			uint wLength = 0;
			int n = 0;

			// rdata stays 99 when req is not a known request or the transfer fails, so callers must
			// check the return value before using rdata.
			rdata = 99;
			n = 0;
			status = false;

            // Any other value of req leaves status false, so nothing is sent and false is returned.
            switch (req)
            {
				case REQ_START_DOWNLOAD:
                    // 0xC1 means device-to-host, vendor type, interface recipient (0x80 | 0x40 |
                    // 0x01); the two requests differ only in bRequest.
                    bRequestType = 0xC1;
                    bRequest = 0xF0;
                    wValue = 0x00;
                    wIndex = 0x00;
                    wLength = 1;
					status = true;
					break;
                case REQ_CHECK_DOWNLOAD:
                    bRequestType = 0xC1;
                    bRequest = 0xF1;
                    wValue = 0x00;
                    wIndex = 0x00;
                    wLength = 1;
					status = true;
					break;
            }

			if (status == true)
			{
				setupPacket[0] = bRequestType;
				setupPacket[1] = bRequest;

				// The eight bytes form a USB setup packet, with each 16-bit field stored low byte
				// first. For example, wValue 0x1234 gives setupPacket[2]=0x34 and setupPacket[3]=0x12,
				// and wLength 1 gives setupPacket[6]=0x01 and setupPacket[7]=0x00.
				setupPacket[2] = (byte)(wValue % 0x100);
				setupPacket[3] = (byte)(wValue / 0x100);
				setupPacket[4] = (byte)(wIndex % 0x100);
				setupPacket[5] = (byte)(wIndex / 0x100);
				setupPacket[6] = (byte)(wLength % 0x100);
				setupPacket[7] = (byte)(wLength / 0x100);

				// デバイスリクエスト送受信
				n = ausbdll.ausb.cntwrt(ref hUSB, ref setupPacket, ref wLength, ref recvData);
				if (n == AUSB_OK)
				{
					//状態取得なので最初の状態バイトを取得
					rdata = recvData[0];

				}
				else
				{
					// Formats the first wLength bytes of the receive buffer as hex before false is
					// returned.
					DispBinaryString(ref recvData, wLength);
					status = false;
				}

			}


			return status;
        }

        // 文字列を配列に変換
        public static void String2Byte(String charStr, ref byte[] byteStr)
        {
            // Copies each char of charStr into byteStr by casting to byte, which keeps only the
            // low 8 bits; for example 'A' gives 0x41. byteStr must already hold at least
            // charStr.Length elements, or the loop throws IndexOutOfRangeException, and elements
            // past that length are left unchanged.
            int size;
            int i;

            size = charStr.Length;
            for (i = 0; i < size; i++)
            {
                byteStr[i] = (byte)charStr[i];
            }
		}

        // 配列を文字列に変換
        private static void ByteToString(ref byte[] bstr, ref int n, ref String charStr)
        {
            // Builds charStr from the first n bytes of bstr, one char per byte, dropping every LF
            // and CR; for example the 4 bytes of "OK" plus CR LF give "OK".
            int i;

            charStr = "";
            for (i = 0; i < n; i++)
            {
                if ((bstr[i] != '\n') && (bstr[i] != '\r') )
                {
                    charStr = charStr + ((char)bstr[i]).ToString();
                }
            }

        }

        // 2進ダンプ
        public static void DispBinaryString(ref byte[] bstr, uint n)
        {
            // Builds a hex dump of the first n bytes: each byte becomes a space and two uppercase
            // hex digits, with a line break after every fourth byte. For example bytes 01 to 05
            // give " 01 02 03 04", a break, then " 05".
            string sstr = "";
            string xstr;
            int cnt = 0;
            int i;

            for (i = 0; i < n; i++)
            {
                xstr = bstr[i].ToString("X2");
                sstr = sstr + " " + xstr;
                cnt++;
                if (cnt == 4)
                {
                    sstr = sstr + "\n";
                    cnt = 0;
                }
            }

        }
		/// <summary>
		/// Runs three checks in order: the driver DLL is present, the driver can start, and the
		/// device answers "*IDN?" with a reply naming instName. Pressing Cancel on any of the
		/// dialogs calls Application.Exit and skips the checks after it.
		/// </summary>
		public static void Check_Instrument(string lang,string instName)
		{
			// ret starts as OK, so a check that passes without a dialog leaves it OK, and a dialog
			// answered with OK also lets the next check run.
			int err;
			int er;
			string buff = "";
			uint size = 0;
			DialogResult ret = DialogResult.OK;
			string ausbPath;
			// The driver file is looked for in the Windows system folder; if it is missing, the
			// dialog only warns and OK carries on to the next check.
			ausbPath = Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\ausb.dll";
			if (!System.IO.File.Exists(ausbPath))
			{
				ret = MessageBox.Show("ADC計測器USBドライバがインストールされていない可能性があります。", "ドライバの確認", MessageBoxButtons.OKCancel, MessageBoxIcon.Error);
			}
			if (ret == DialogResult.Cancel)
			{
				Application.Exit();
				return;
			}

			//ドライバを初期化
			err = ausbdll.ausb.start(0x1);  // USBI/F, Bulk out/ DeviceRequest in
			// This trial start only tests that the driver can start; end is called right after
			// whatever the result, so the later USBopen starts afresh.
			if (err != AUSB_OK )
			{
				ret = MessageBox.Show( "ADC計測器USBドライバが機器に割り当てられていない可能性があります。", "ドライバの確認", 
					MessageBoxButtons.OKCancel,MessageBoxIcon.Error);
			}
			ausbdll.ausb.end();
			if (ret == DialogResult.Cancel)
			{
				Application.Exit();
				return;
			}

			// The device is opened with the plain, non-dl calls and closed with the matching false
			// flag even when opening failed.
			if (MyUsb.USBopen(false, ref hUSB, lang))
			{
				er = MyUsb.USBsend("*IDN?", lang);
				if (er == AUSB_OK)
				{
					// Reads the reply into buff with a limit of 256; if the open or the send
					// fails, buff stays empty.
					ausbdll.ausb.read(hUSB, ref buff, ref size, 256);
				}

			}
			MyUsb.USBclose(false);

			// The reply must split into exactly four comma-separated fields and the second must
			// contain instName; for example "X,Model1,Y,Z" with instName "Model1" passes with no
			// dialog. An empty buff splits into one field and takes the else branch.
			string[] search = buff.Split(',');
			if (search.Length == 4)
			{
				if (search[1].Contains(instName) == false)
				{
					ret = MessageBox.Show(
					"接続された機器は" + instName + "ではありません。確認してください。",
					"接続機器の確認",
					MessageBoxButtons.OKCancel, MessageBoxIcon.Error);
				}
				if (ret == DialogResult.Cancel)
				{
					Application.Exit();
				}
			}
			else
			{
				// Any field count other than four gets the same mismatch dialog, and pressing
				// Cancel exits through the test below.
				ret = MessageBox.Show(
						"接続された機器は" + instName + "ではありません。確認してください。",
						"接続機器の確認",
						MessageBoxButtons.OKCancel, MessageBoxIcon.Error);
			}
			if (ret == DialogResult.Cancel)
			{
				Application.Exit();
			}

		}




	}
}
