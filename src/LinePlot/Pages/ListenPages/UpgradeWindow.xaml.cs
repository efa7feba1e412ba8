/*
 * Sends the file at Orbit.PathText to a device over the shared serial port using YMODEM with
 * 1024-byte blocks and CRC-16, and shows progress in the window. The constructor picks a worker
 * thread by Orbit.PortMode. YmodemUploadFile writes raw YMODEM bytes and reads single reply bytes.
 * CanYmodemUploadFile wraps each byte stream in fixed-header frames of at most eight payload bytes
 * and scans the reply frames. Both workers wait for the receiver's 'C' under a ten-second
 * DispatcherTimer, send the header block through sendYmodemInitialPacket, stream numbered blocks,
 * send EOT and finish with sendYmodemClosingPacket, posting UI changes through the Dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Threading;
using System.Linq;
using SatelliteSim.Pages.ListenPages;

namespace LinePlot.Pages.ListenPages
{
    /// <summary>
    /// UpgradeWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UpgradeWindow : Window
    {
        /// <summary>
        /// Worker thread running one of the two upload methods; the timer callback and the failure
        /// callbacks abort it from the UI thread.
        /// </summary>
        Thread thread1;
        /// <summary>
        /// No-response watchdog: workers start it before the handshake and stop it once 'C'
        /// arrives, otherwise its Tick fires after ten seconds.
        /// </summary>
        private DispatcherTimer Dtimer;
        private byte[] CANGetCode = { 0x41, 0x54, 0x01, 0x00, 0x00, 0x00, 0x08,0x55,0x01,0x00, 0x00, 0x00, 0x00,0xD3, 0xAA, 0x0D, 0x0A };
        /// <summary>
        /// CAN data frame template rewritten in place by CANsendYmodemPacket: index 6 holds the
        /// payload length, 7 to 14 the payload, the last two bytes the terminator. Full frames
        /// rewrite indices 6 to 14, so bytes moved by a short tail frame are overwritten on the
        /// next call.
        /// </summary>
        private byte[] Ymmdata = {0x41,0x54,0x01,0x00,0x00,0x00,0x08,0x55,0x0B,0x00,0x00,0x00,0x00,0x7A,0xAA, 0x0D, 0x0A };
        /// <summary>
        /// Progress bar maximum, set by sendYmodemInitialPacket and used as the divisor for
        /// percent.
        /// </summary>
        private int fileSizenum;//文件大小
        /// <summary>
        /// Written by the worker and read inside the posted UI callbacks when they run.
        /// </summary>
        private int percent;//进度条
        /// <summary>
        /// Frame with a single payload byte at index 7 (length 1 at index 6); set to STX before
        /// each CAN block and to EOT (0x04) at the end of the CAN transfer.
        /// </summary>
        private byte[] YmmTop = { 0x41, 0x54, 0x01, 0, 0, 0, 1, 2, 0x0D, 0x0A };
        public UpgradeWindow()
        {
            // Created on the UI thread, so its Tick runs on the window's dispatcher.
            Dtimer = new DispatcherTimer();
            Dtimer.Interval = TimeSpan.FromSeconds(10);
            Dtimer.Tick += new EventHandler(timer_Tick);
            InitializeComponent();
            OKButton.IsEnabled = false;
            // UART mode sends the same 8 bytes as Ymmc, waits one second and drops whatever was
            // received, so stale bytes are not taken for the handshake reply before the worker
            // starts.
            if(Orbit.PortMode == ComPortMode.UART)
            {
                byte[] sendData = { 0x55, 0x0B, 0x00, 0x00, 0x00, 0x00, 0x7A, 0xAA };
                Orbit.serialPort1.Write(sendData, 0, sendData.Length);
                Thread.Sleep(1000);
                //发送准备信号清空缓存
                Orbit.serialPort1.DiscardInBuffer();
                thread1 = new Thread(YmodemUploadFile);
                thread1.Start();
            }
            else
            {
                // CAN mode clears the input buffer and starts the framed worker, which sends its
                // own start frames.
                Orbit.serialPort1.DiscardInBuffer();
                thread1 = new Thread(CanYmodemUploadFile);
                thread1.Start();
            }
        }
        /// <summary>
        /// Runs once: the UI work is posted, then the timer is stopped so it does not fire again.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            txtReceive.Dispatcher.BeginInvoke(new Action(() =>
            {
                txtReceive.Text = "设备未响应";
                OKButton.Content = "关闭";
                OKButton.IsEnabled = true;
                //关闭线程
                thread1.Abort();
                Orbit.serialPort1.Close();
            }));
            Dtimer.Stop();
        }

        /// <summary>
        /// CAN upload: sends two command frames, repeats YmmTail until a reply frame with payload
        /// 'C', sends the header block and needs a framed ACK (payload 6), then sends each
        /// 1024-byte block and checks for a framed ACK after it.
        /// </summary>
        private void CanYmodemUploadFile()
        {
            int state = 0;

            // Holds the same bytes as Ymmdata's initial contents; it is resent every 20 ms during
            // the handshake, and its bytes at indices 2 and 3 are what reply frames must match.
            byte[] YmmTail = { 0x41, 0x54, 0x01, 0, 0, 0, 8, 0x55, 0x0B, 0, 0, 0, 0, 0x7A, 0xAA, 0x0D, 0x0A };
            int findEnd = 0;
            int packetNumber = 0;
            int packetCount = 0;
            // Each block number travels with its complement 255 - n; block 0, the header, pairs
            // with 0xFF.
            int invertedPacketNumber = 0xFF;
            int j;

            // One 1024-byte buffer reused for the header and every data block; the closing block
            // gets a fresh one.
            byte[] databin = new byte[1024];
            byte[] CRC = new byte[2];
            byte[] CanmodemSTC = { 0x41, 0x54, 0x2B, 0x43, 0x47, 0x0D, 0x0A };
            // The two command frames go out 50 ms apart and no reply to them is read.
            Orbit.serialPort1.Write(CanmodemSTC, 0, CanmodemSTC.Length);
            Thread.Sleep(50);
            byte[] CanmodemAT = { 0x41, 0x54, 0x2B, 0x41, 0x54, 0x0D, 0x0A };
            Orbit.serialPort1.Write(CanmodemAT, 0, CanmodemAT.Length);

            string path = Orbit.PathText;
            // Opened before the try, so only failures after this line reach the TimeoutException
            // handler and the finally.
            FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);

            Thread.Sleep(50);
            //发送准备信号清空缓存
            Orbit.serialPort1.DiscardInBuffer();
            try
            {
                // Only the 'C' payload in state 5 stops the watchdog, so a silent device ends the
                // transfer through timer_Tick.
                Dtimer.Start();
                while (findEnd != 1)//更改写法##防止未接收.
                {
                    // Replies are parsed only when more than nine bytes are waiting; fewer stay in
                    // the buffer for the next pass, after another YmmTail has been written.
                    j = Orbit.serialPort1.BytesToRead;
                    if (j > 9)//防止超时等无_回
                    {
                        byte[] buffer = new byte[j];
                        Orbit.serialPort1.Read(buffer, 0, j);
                        int i;//j为字符串长度，i为字符串索引
                        // s restarts at 0 for each read, so a reply frame must arrive whole in one
                        // read. Trace for 41 54 01 00 00 00 01 43: 0x41 gives 1, 0x54 gives 2, 01
                        // gives 3, 00 gives 4, the next two 00 keep 4, 01 gives 5 and 0x43 (67)
                        // gives 8.
                        int s = 0;
                        for (i = 0; i < j; i++)//状E机模式
                        {
                            switch (s)
                            {
                                case 0:
                                    if (buffer[i] == 0x41) s = 1;
                                    break;
                                case 1:
                                    // A mismatch in states 1 to 3 posts an error text
                                    // synchronously with Invoke, but the scan and polling go on,
                                    // so a later valid reply can still finish the handshake.
                                    if (buffer[i] == 0x54) s = 2;
                                    else { s = 0; this.Dispatcher.Invoke(new Action(() => { txtReceive.Text = "协议错误"; OKButton.Content = "关闭"; OKButton.IsEnabled = true; })); }
                                    break;
                                case 2:
                                    if (buffer[i] == YmmTail[2])
                                        s = 3;
                                    else
                                    { s = 0; this.Dispatcher.Invoke(new Action(() => { txtReceive.Text = "ID错误"; OKButton.Content = "关闭"; OKButton.IsEnabled = true; })); }
                                    break;
                                case 3:
                                    if (buffer[i] == YmmTail[3])
                                        s = 4;
                                    else
                                    { s = 0; this.Dispatcher.Invoke(new Action(() => { txtReceive.Text = "ID错误"; OKButton.Content = "关闭"; OKButton.IsEnabled = true; })); }
                                    break;
                                // State 4 does not reset on other bytes; it skips the remaining
                                // header bytes until the length byte 1.
                                case 4:
                                    if (buffer[i] == 1)
                                        s = 5;
                                    break;
                                case 5://05时进入上位机登录
                                    if (buffer[i] == 67)
                                    {
                                        // Setting i = j ends the scan after 'C' has been found,
                                        // and findEnd = 1 ends the polling loop.
                                        s = 8; i = j; findEnd = 1;
                                        Dtimer.Stop();
                                    }
                                    else
                                    {
                                        // Any payload other than 'C' restarts matching at the next
                                        // byte.
                                        s = 0;
                                    }
                                    break;
                            }
                        }
                    }
                    // Written on every pass, including the one that found 'C', followed by a 20 ms
                    // pause.
                    Orbit.serialPort1.Write(YmmTail, 0, YmmTail.Length);
                    Thread.Sleep(20);
                }
                Thread.Sleep(30);
                // In CAN mode this reaches CANsendYmodemPacket, which clears the input buffer
                // first, so the read below sees only replies to the header.
                sendYmodemInitialPacket(0x02, packetNumber, invertedPacketNumber, databin, 1024, path, fileStream, CRC, 2);

                // The 500 ms wait, plus the 100 ms at the end of CANsendYmodemPacket, is all the
                // time the device gets; whatever has arrived is read at once.
                Thread.Sleep(500);
                j = Orbit.serialPort1.BytesToRead;
                byte[] buffer1 = new byte[j];
                Orbit.serialPort1.Read(buffer1, 0, j);
                {
                    int i;
                    // Same matcher as the handshake without error texts, but state 5 expects
                    // payload 6 (ACK) and state 3 keeps waiting on a mismatch instead of
                    // resetting.
                    state = 0;
                    if (j > 9)
                    {
                        for (i = 0; i < j; i++)
                        {
                            switch (state)
                            {
                                case 0:
                                    if (buffer1[i] == 0x41) state = 1; break;
                                case 1:
                                    if (buffer1[i] == 0x54) state = 2;
                                    else { state = 0; }
                                    break;
                                case 2:
                                    if (buffer1[i] == YmmTail[2]) state = 3; else state = 0; break;
                                case 3:
                                    if (buffer1[i] == YmmTail[3]) state = 4; break;
                                case 4:
                                    if (buffer1[i] == 1) state = 5; break;
                                case 5:
                                    if (buffer1[i] == 6) { state = 8; i = j; }
                                    else { state = 0; }
                                    break;
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("长度不够");
                    }
                }
                // Without an ACK the failure text is posted and return leaves through finally,
                // which closes the file.
                if (state != 8)
                {
                    txtReceive.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        txtReceive.Text = "文-ACK";
                        OKButton.Content = "关闭";
                        OKButton.IsEnabled = true;
                        //关闭线程
                        thread1.Abort();
                        Orbit.serialPort1.Close();
                    }));
                    return;
                }
                do
                {
                    // A short read marks the last block; zero bytes means the previous block was
                    // already the last (length a multiple of 1024, or an empty file).
                    int offset = fileStream.Read(databin, 0, 1024);
                    if (offset == 0)
                    {
                        break;
                    }
                    // The rest of a short block is zero-filled so bytes of the previous block are
                    // not resent; the CRC covers all 1024 bytes. A 3000-byte file reads 1024, 1024
                    // and 952, so the third block carries 72 zeros.
                    if (offset != 1024)
                    {
                        for (int j1 = offset; j1 < 1024; ++j1)
                        {
                            databin[j1] = 0;
                        }
                    }
                    packetNumber++;
                    packetCount++;
                    // Numbers wrap after 255: the 256th data block goes out as 0 with complement
                    // 0xFF, the 257th as 1 with 0xFE.
                    if (packetNumber <= 0xFF)
                    {
                        invertedPacketNumber = 0XFF - packetNumber;
                    }
                    else
                    {
                        packetNumber = packetNumber - 256;
                        invertedPacketNumber = 0XFF - packetNumber;
                    }
                    Console.WriteLine(packetNumber);
                    // A new calculator per block rebuilds its table each time; the two returned
                    // bytes are high byte first.
                    Crc16Ccitt crcCalculator = new Crc16Ccitt(InitialCrcValue.Zeros);
                    CRC = crcCalculator.ComputeChecksumBytes(databin);
                    // The bytes present right after this call's closing 100 ms pause are all that
                    // is checked for the ACK.
                    CANsendYmodemPacket(0X02, packetNumber, invertedPacketNumber, databin, 1024, CRC, 2);
                    //CAN解析
                    j = Orbit.serialPort1.BytesToRead;
                    byte[] buffer2 = new byte[j];
                    Orbit.serialPort1.Read(buffer2, 0, j);
                    {
                        int i;
                        state = 0;
                        if (j > 9)
                        {
                            // Each position needs eight bytes, hence i + 7 < j; offsets 0 and 1
                            // must be the header bytes, offset 6 the length 1 and offset 7 the
                            // payload 6, while offsets 2 to 5 are not checked. Reply 41 54 01 00
                            // 00 00 01 06 0D 0A matches at i = 0.
                            for (i = 0; i + 7 < j; i++)
                            {
                                //02 收到回复包
                                if (buffer2[i] == 0x41)
                                    if (buffer2[i + 1] == 0x54 && buffer2[i + 6] == 0x01 && buffer2[i + 7] == 0x06)
                                    {
                                        state = 8; i = j;//负载内容6
                                        break;
                                    }
                            }
                        }
                        else
                        {
                            Console.WriteLine("长度不够");
                        }
                    }
                    if (state != 8)
                    {
                        txtReceive.Dispatcher.BeginInvoke(new Action(() => { txtReceive.Text = packetNumber + "-ACK"; OKButton.Content = "关闭"; OKButton.IsEnabled = true; thread1.Abort(); Orbit.serialPort1.Close(); }));
                        Console.WriteLine(packetNumber + "-未接收到ACK");
                        return;
                    }
                    // Integer division rounds down: block 1 of a 3000-byte file gives 1 * 100 / 4
                    // = 25 percent.
                    percent = packetCount * 100 / fileSizenum;
                    progressBar1.Dispatcher.BeginInvoke(new Action(() => { progressBar1.Value = packetCount; txtReceive.Text = percent + "%"; }));
                    // A short block ends the loop without another file read.
                    if (1024 != offset)
                    {
                        break;
                    }
                } while (true);
                Thread.Sleep(50);
                // EOT goes out as a one-byte frame, written twice 50 ms apart, and no reply to
                // either is read; CANsendYmodemPacket puts STX back into YmmTop[7] before the
                // closing block.
                YmmTop[7] = 0X04;
                Orbit.serialPort1.Write(YmmTop, 0, YmmTop.Length);//写如终止标志0X04
                Thread.Sleep(50);
                Orbit.serialPort1.Write(YmmTop, 0, YmmTop.Length);
                int packetNumberUI = packetCount;
                //发送EOT--结束符(CAN双发)
                packetNumber = 0;
                invertedPacketNumber = 0xFF;
                // Closing block: number 0, complement 0xFF and 1024 zero bytes, the empty header
                // that ends a YMODEM batch.
                databin = new byte[1024];
                CRC = new byte[2];
                sendYmodemClosingPacket(0X02, packetNumber, invertedPacketNumber, databin, 1024, CRC, 2);
                // For the 3000-byte example, 3 data blocks + 1 = 4 over fileSizenum 4 gives 100
                // percent.
                percent = (packetNumberUI + 1) * 100 / fileSizenum;
                progressBar1.Dispatcher.BeginInvoke(new Action(() => { progressBar1.Value = packetNumberUI + 1; txtReceive.Text = percent + "%"; }));
            }
            catch (System.TimeoutException)
            {
                // Reached on a serial timeout; only the message and button change, the thread is
                // not aborted and the port stays open.
                txtReceive.Dispatcher.BeginInvoke(new Action(() => { txtReceive.Text = "其他错误！"; OKButton.Content = "关闭"; OKButton.IsEnabled = true; }));
                return;
            }
            finally
            {
                // The file is closed on every exit path, including a TimeoutException.
                fileStream.Close();
                findEnd = 0;
            }
            // Reached after the closing block was sent; unlike the UART worker, this path leaves
            // the serial port open.
            txtReceive.Dispatcher.BeginInvoke(new Action(() =>
            {
                txtReceive.Text = "成功";
                OKButton.Content = "关闭";
                OKButton.IsEnabled = true;
            }));
        }
        /*
         * Xmodem 1K Send
        */
        private void YmodemUploadFile()
        {
            // 0 while waiting for 'C', 1 once it has been read.
            int state = 0;
            int packetNumber = 0;
            int packetCount = 0;
            int invertedPacketNumber = 0xFF;
            byte[] databin = new byte[1024];
            byte[] CRC = new byte[2];
            //文件打开放到前面防止read数据
            byte[] Ymmc = { 0x55, 0x0B, 0,0,0,0, 0x7A, 0xAA };

            string path = Orbit.PathText;
            FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);

            try
            {
                //启动计时器
                Dtimer.Start();
                // ReadByte blocks until a byte arrives or ReadTimeout expires with a
                // TimeoutException, so Ymmc is rewritten only when some other byte was received,
                // not on a fixed schedule.
                while (state == 0)
                {
                    if (Orbit.serialPort1.ReadByte() == 0x43)
                    {
                        state = 1;
                        //停止计时
                        Dtimer.Stop();
                    }
                    else
                    {
                        Orbit.serialPort1.Write(Ymmc, 0, Ymmc.Length);
                    }
                    Thread.Sleep(10);
                }
                //u的主
                sendYmodemInitialPacket(0X02, packetNumber, invertedPacketNumber, databin, 1024, path, fileStream, CRC, 2);
                // The receiver must answer the header with ACK (0x06) and then send 'C' before
                // block 1, each read by a blocking ReadByte.
                if (Orbit.serialPort1.ReadByte() != 0x06)
                {
                    txtReceive.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        txtReceive.Text = "文-ACK";
                        OKButton.Content = "关闭";
                        OKButton.IsEnabled = true;
                        //关闭线程
                        thread1.Abort();
                        Orbit.serialPort1.Close();
                    }));
                    return;
                }
                byte ss = (byte)Orbit.serialPort1.ReadByte();
                Console.WriteLine(ss);
                if (ss != 0X43)
                {
                    txtReceive.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        txtReceive.Text = "文-C";
                        OKButton.Content = "关闭";
                        OKButton.IsEnabled = true;
                        //关闭线程
                        thread1.Abort();
                        Orbit.serialPort1.Close();
                    }));
                    return;
                }
                do
                {
                    int offset = fileStream.Read(databin, 0, 1024);

                    if (offset == 0)
                    {
                        break;
                    }
                    // Same zero-padding and block-number wrap as the CAN worker.
                    if (offset != 1024)
                    {
                        for (int j = offset; j < 1024; ++j)
                        {
                            databin[j] = 0;
                        }
                    }
                    packetNumber++;
                    packetCount++;
                    if (packetNumber <= 0xFF)
                    {
                        invertedPacketNumber = 0XFF - packetNumber;
                    }
                    else
                    {
                        packetNumber = packetNumber - 256;
                        invertedPacketNumber = 0XFF - packetNumber;
                    }
                    Console.WriteLine(packetNumber);
                    Crc16Ccitt crcCalculator = new Crc16Ccitt(InitialCrcValue.Zeros);
                    CRC = crcCalculator.ComputeChecksumBytes(databin);
                    // The block goes out as five separate writes, then 100 ms later one blocking
                    // ReadByte must return ACK; any other byte ends the transfer showing the block
                    // number.
                    Thread.Sleep(10);
                    sendYmodemPacket(0X02, packetNumber, invertedPacketNumber, databin, 1024, CRC, 2);
                    Thread.Sleep(100);
                    if (Orbit.serialPort1.ReadByte() != 0x06)
                    {
                        txtReceive.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            txtReceive.Text = packetNumber + "-ACK";
                            OKButton.Content = "关闭";
                            OKButton.IsEnabled = true;
                            //关闭线程
                            thread1.Abort();
                            Orbit.serialPort1.Close();
                        }));
                        return;
                    }
                    percent = packetCount * 100 / fileSizenum;
                    progressBar1.Dispatcher.BeginInvoke(new Action(() => { progressBar1.Value = packetCount; txtReceive.Text = percent + "%"; }));
                    if (1024 != offset)
                    {
                        break;
                    }
                } while (true);
                // The reply to the first EOT is read and not checked; nothing is read after the
                // second EOT or after the closing block.
                Orbit.serialPort1.Write(new byte[] { 0X04 }, 0, 1);
                Thread.Sleep(50);
                Orbit.serialPort1.ReadByte();
                Orbit.serialPort1.Write(new byte[] { 0X04 }, 0, 1);
                Thread.Sleep(50);
                int packetNumberUI = packetCount;
                //发送EOT--结束符(CAN双发)

                packetNumber = 0;
                invertedPacketNumber = 0xFF;
                databin = new byte[1024];
                CRC = new byte[2];
                sendYmodemClosingPacket(0X02, packetNumber, invertedPacketNumber, databin, 1024, CRC, 2);


                percent = (packetNumberUI + 1) * 100 / fileSizenum;
                progressBar1.Dispatcher.BeginInvoke(new Action(() => { progressBar1.Value = packetNumberUI + 1; txtReceive.Text = percent + "%"; }));
            }
            catch (System.TimeoutException)
            {
                // Catches ReadByte timeouts anywhere above, such as a receiver that never answers;
                // finally still closes the file.
                txtReceive.Dispatcher.BeginInvoke(new Action(() => { txtReceive.Text = "其他错误！"; OKButton.Content = "关闭"; OKButton.IsEnabled = true; }));
                return;
            }
            finally
            {
                //放到流写入完之后
                fileStream.Close();
            }
            // Success path: posts the result, then the callback aborts the worker and closes the
            // port.
            txtReceive.Dispatcher.BeginInvoke(new Action(() =>
            {
                txtReceive.Text = "成功";
                OKButton.Content = "关闭";
                OKButton.IsEnabled = true;
                //关闭线程
                thread1.Abort();
                Orbit.serialPort1.Close();
            }));

        }
        /// <summary>
        /// Sends a one-byte frame carrying STX, then number, complement, data and CRC as 8-byte
        /// frames. For 2 + 1024 + 2 = 1028 bytes, loop is 128 full frames and remainder is 4, sent
        /// as one short frame.
        /// </summary>
        private void CANsendYmodemPacket(byte STX, int packetNumber, int invertedPacketNumber, byte[] databin, int dataSize, byte[] CRC, int crcSize)
        {
            Thread.Sleep(50);
            YmmTop[7] = STX;
            // Clearing before sending means replies the caller reads afterwards belong to this
            // block.
            Orbit.serialPort1.DiscardInBuffer();
            Orbit.serialPort1.Write(YmmTop, 0, YmmTop.Length);
            Thread.Sleep(50);

            byte[] barray = new byte[2];
            barray[0] = (byte)packetNumber;
            barray[1] = (byte)invertedPacketNumber;
            // Concat builds new arrays, leaving databin and CRC unchanged.
            byte[] b = barray.Concat(databin).ToArray();

            //dataSize = 单个包负载字节数1024
            byte[] ymcData = b.Concat(CRC).ToArray();

            int loop = ymcData.Length / 8;//根据字节计算循环扇区个数
            int remainder = ymcData.Length % 8;//计算余下不整一个扇区内的字节数
            // Reset each call because a previous tail frame wrote a smaller length here.
            Ymmdata[6] = 0x08;//全部由M_DATA组成
            for (int i = 0; i < loop; i++)//以扇区为单位组成数据包发送
            {
                for (int j = 0; j < 8; j++)
                {
                    Ymmdata[7 + j] = ymcData[i * 8 + j];
                }
                Orbit.serialPort1.Write(Ymmdata, 0, Ymmdata.Length);
            }
            if (remainder != 0)//不整个扇区组数据包发送
            {
                for (int k = 0; k < remainder; k++)
                {
                    Ymmdata[7 + k] = ymcData[loop * 8 + k];
                }
                // In the short tail frame the two terminator bytes are moved to sit right after
                // the data, and only 9 + remainder bytes are written. For a remainder of 4 that is
                // 13 bytes.
                Ymmdata[6] = (byte)remainder;
                Ymmdata[7 + remainder] = 0x0D;
                Ymmdata[7 + remainder + 1] = 0x0A;
                Orbit.serialPort1.Write(Ymmdata, 0, 9 + remainder);
            }
            Thread.Sleep(100);
        }
        /// <summary>
        /// Writes 1 + 1 + 1 + dataSize + crcSize bytes, 1029 for a 1K block; the int numbers are
        /// cast to byte, so only their low 8 bits go out.
        /// </summary>
        private void sendYmodemPacket(byte STX, int packetNumber, int invertedPacketNumber, byte[] databin, int dataSize, byte[] CRC, int crcSize)
        {
            Orbit.serialPort1.Write(new byte[] { STX }, 0, 1);
            Orbit.serialPort1.Write(new byte[] { (byte)packetNumber }, 0, 1);
            Orbit.serialPort1.Write(new byte[] { (byte)invertedPacketNumber }, 0, 1);
            Orbit.serialPort1.Write(databin, 0, dataSize);
            Orbit.serialPort1.Write(CRC, 0, crcSize);
        }

        //首个包
        private void sendYmodemInitialPacket(byte STX, int packetNumber, int invertedPacketNumber, byte[] databin, int dataSize, string path, FileStream fileStream, byte[] CRC, int crcSize)//发送路径时，主要改变databin的值
        {
            // Fills databin with the name, a 0, the decimal file length, a 0, then zeros up to
            // dataSize. Name a.bin with length 3000 gives the name at 0–4, 0 at 5, "3000" at 6–9,
            // then zeros.
            string fileName = Path.GetFileName(path);
            string filesize = fileStream.Length.ToString();
            int n = int.Parse(filesize);
            // Whole 1K blocks plus two: 3000 bytes give 2 + 2 = 4, three data blocks plus the
            // closing block.
            fileSizenum = (n / 1024) + 2;
            Console.WriteLine(fileSizenum);
            progressBar1.Dispatcher.BeginInvoke(new Action(() => { progressBar1.Maximum = fileSizenum; txtReceive.Text = "0%"; }));
            //设置进度条最大值

            int i;
            for (i = 0; i < fileName.Length && fileName[i] != '\0'; ++i)
            {
                // The cast keeps only each char's low 8 bits.
                databin[i] = (byte)fileName[i];
            }
            databin[i] = 0;
            int j;
            for (j = 0; j < filesize.Length && filesize[j] != '\0'; ++j)
            {
                databin[i + 1 + j] = (byte)filesize[j];
            }
            databin[i + 1 + j] = 0;
            for (int k = i + 1 + j + 1; k < dataSize; ++k)
            {
                databin[k] = 0;
            }
            //crc校验
            Crc16Ccitt crcCalculator = new Crc16Ccitt(InitialCrcValue.Zeros);
            // This new array is assigned to the parameter only; the caller's CRC array is
            // unchanged, and this one is what gets sent.
            CRC = crcCalculator.ComputeChecksumBytes(databin);

            if (Orbit.PortMode == ComPortMode.UART)
            {
                sendYmodemPacket(STX, packetNumber, invertedPacketNumber, databin, dataSize, CRC, crcSize);
            }
            else
            {
                CANsendYmodemPacket(STX, packetNumber, invertedPacketNumber, databin, dataSize, CRC, crcSize);
            }
        }
        //尾包
        private void sendYmodemClosingPacket(byte STX, int packetNumber, int invertedPacketNumber, byte[] databin, int dataSize, byte[] CRC, int crcSize)
        {
            // The CRC covers databin as passed in; both callers pass a fresh zeroed block numbered
            // 0.
            Crc16Ccitt crcCalculator = new Crc16Ccitt(InitialCrcValue.Zeros);
            CRC = crcCalculator.ComputeChecksumBytes(databin);
            if (Orbit.PortMode == ComPortMode.UART)
            {
                sendYmodemPacket(STX, packetNumber, invertedPacketNumber, databin, dataSize, CRC, crcSize);
            }
            else
            {
                CANsendYmodemPacket(STX, packetNumber, invertedPacketNumber, databin, dataSize, CRC, crcSize);
            }
        }

        /// <summary>
        /// Start values for the CRC register; every call site here uses Zeros (0).
        /// </summary>
        public enum InitialCrcValue { Zeros, NonZero1 = 0xffff, NonZero2 = 0x1D0F }

        /// <summary>
        /// Table-driven CRC-16 with polynomial 4129 (0x1021), most significant bit first, with no
        /// reflection and no final XOR.
        /// </summary>
        public class Crc16Ccitt
        {
            const ushort poly = 4129;
            /// <summary>
            /// Entry i is the register after shifting byte i through eight steps from zero, filled
            /// once by the constructor.
            /// </summary>
            ushort[] table = new ushort[256];
            ushort initialValue = 0;

            public ushort ComputeChecksum(byte[] bytes)
            {
                ushort crc = this.initialValue;
                for (int i = 0; i < bytes.Length; ++i)
                {
                    // The register's top byte XOR the data byte selects an entry, XORed into the
                    // register shifted left by 8; the ushort cast drops the bits shifted out.
                    crc = (ushort)((crc << 8) ^ table[((crc >> 8) ^ (0xff & bytes[i]))]);
                }
                return crc;
            }

            public byte[] ComputeChecksumBytes(byte[] bytes)
            {
                ushort crc = ComputeChecksum(bytes);
                // High byte first, the order the senders write after the block.
                return new byte[] { (byte)(crc >> 8), (byte)(crc & 0xff) };
            }

            public Crc16Ccitt(InitialCrcValue initialValue)
            {
                this.initialValue = (ushort)initialValue;
                ushort temp, a;
                for (int i = 0; i < table.Length; ++i)
                {
                    temp = 0;
                    // a holds byte i in its top 8 bits; each step tests the top bit of temp XOR a,
                    // shifts, and applies the polynomial when that bit was set. For i = 0 no bit
                    // is ever set, so entry 0 is 0.
                    a = (ushort)(i << 8);
                    for (int j = 0; j < 8; ++j)
                    {
                        if (((temp ^ a) & 0x8000) != 0)
                        {
                            temp = (ushort)((temp << 1) ^ poly);
                        }
                        else
                        {
                            temp <<= 1;
                        }
                        a <<= 1;
                    }
                    table[i] = temp;
                }
            }
        }

        /// <summary>
        /// The button stays disabled from the constructor until a worker or the timer enables it at
        /// the end or on failure.
        /// </summary>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
