/*
 * Runs a YMODEM upload of the file at Orbit.PathText over Orbit.serialPort1 and reports progress
 * in this dialog. In UART mode the blocks go out as raw bytes; in the other mode they are wrapped
 * in fixed-layout frames of up to eight payload bytes. The constructor starts one worker thread
 * for the chosen mode. That worker polls for the receiver's 'C', sends block 0 with the file name
 * and size, streams 1024-byte blocks with a CRC-16, then sends end-of-transmission and an all-zero
 * closing block. sendYmodemInitialPacket must run before the data loop because it sets
 * fileSizenum, which every progress percentage divides by; a 15-second DispatcherTimer marks the
 * upload as failed if the handshake stalls.
 */
using FirstFloor.ModernUI.Windows.Controls;
using SatelliteSim.Pages.ListenPages;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
namespace LinePlot.Pages.ListenPages
{
    public partial class UpgradeBox : ModernDialog
    {
        /// <summary>
        /// The worker running one of the two upload methods; the timer handler and the failure
        /// delegates abort it through this field.
        /// </summary>
        private Thread thread1 = null;
        public UpgradeBox()
        {
            InitializeComponent();
            //完成按钮不可用
            CloseButton.IsEnabled = false;
            //升级定时器
            this.Dtimer.Interval = TimeSpan.FromSeconds(15);
            // The timer is only configured here; each worker starts it when polling for the
            // receiver begins and stops it once the 'C' is seen, so the 15 seconds limit only the
            // handshake.
            this.Dtimer.Tick += new EventHandler(timer_Tick);
            //串口发送字符
            if (Orbit.PortMode == ComPortMode.UART)
            {
                // Blocks the constructing thread for one second, then clears stale input so the
                // UART handshake check only sees bytes that arrive afterwards.
                Thread.Sleep(1000);
                Orbit.serialPort1.DiscardInBuffer();
                thread1 = new Thread(new ThreadStart(YmodemUploadFile));
                thread1.Start();
            }
            else
            {
                // The CAN path clears input without the wait; its worker sends its own start
                // commands before it polls.
                Orbit.serialPort1.DiscardInBuffer();
                thread1 = new Thread(new ThreadStart(CanYmodemUploadFile));
                thread1.Start();
            }
        }

        /// <summary>
        /// Created during construction, so it ticks on the constructing thread's dispatcher; its
        /// interval and handler are set in the constructor.
        /// </summary>
        DispatcherTimer Dtimer = new DispatcherTimer();
        /// <summary>
        /// Fires when the handshake has not finished in 15 seconds: queues 失败, enables Close and
        /// aborts the worker, then stops itself so the failure is reported once per start.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            txtReceive.Dispatcher.BeginInvoke(
                new Action(
                    delegate
                    {
                        txtReceive.Text = "失败";
                        CloseButton.IsEnabled = true;
                        thread1.Abort();
                    }
                ),
            null);
            Dtimer.Stop();
        }
        /// <summary>
        /// Start values for the CRC register; the constructor casts the member straight to ushort,
        /// so Zeros gives 0. Every CRC built in this file uses Zeros.
        /// </summary>
        public enum InitialCrcValue
        {
            Zeros,
            NonZero1 = 0xffff,
            NonZero2 = 0x1D0F,
        }
        /// <summary>
        /// Table-driven, most-significant-bit-first CRC-16 with polynomial 0x1021 (4129); with a
        /// zero start value it is the CRC-16 that YMODEM places after each block.
        /// </summary>
        public class Crc16Ccitt
        {
            const ushort poly = 4129;
            /// <summary>
            /// table[i] is the register value left after byte i is shifted through an empty
            /// register; the constructor fills it once per instance.
            /// </summary>
            ushort[] table = new ushort[256];
            ushort initialValue = 0;

            /// <summary>
            /// Each step XORs the register's high byte with the next data byte to pick a table
            /// entry and XORs that into the register shifted left by eight; the cast truncates the
            /// int result back to 16 bits. One byte 0x01 from 0 gives table[0x01] = 0x1021. An
            /// empty array returns the start value, and zero bytes from a zero start keep it 0
            /// because table[0] is 0.
            /// </summary>
            public ushort ComputeChecksum(byte[] bytes)
            {
                ushort crc = this.initialValue;
                for (int i = 0; i < bytes.Length; ++i)
                {
                    crc = (ushort)((crc << 8) ^ table[((crc >> 8) ^ (0xff & bytes[i]))]);
                }
                return crc;
            }
            public byte[] ComputeChecksumBytes(byte[] bytes)
            {
                ushort crc = ComputeChecksum(bytes);
                // High byte first, so 0x1021 becomes { 0x10, 0x21 }, the order in which YMODEM
                // sends the CRC.
                return new byte[] { (byte)(crc >> 8), (byte)(crc & 0xff) };
            }
            /// <summary>
            /// For each index i, the value i &lt;&lt; 8 is shifted out one bit at a time; whenever
            /// the top bit of temp ^ a is set, temp is shifted and XORed with the polynomial. For i
            /// = 1 the single set bit reaches 0x8000 on the eighth step, so table[1] = 0x1021.
            /// </summary>
            public Crc16Ccitt(InitialCrcValue initialValue)
            {
                this.initialValue = (ushort)initialValue;
                ushort temp, a;
                for (int i = 0; i < table.Length; ++i)
                {
                    temp = 0;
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
        /// CAN-mode worker. After two start commands, every YMODEM byte goes out inside frames laid
        /// out like YmmByte: a length byte at index 6, up to eight payload bytes from index 7, and
        /// 0x0D 0x0A right after the payload. Replies are matched against the same layout. setindex
        /// restarts at 0 for each read, so a reply is recognised only when it arrives whole within
        /// one read.
        /// </summary>
        private void CanYmodemUploadFile()
        {
            int findEnd = 0;
            int setindex = 0;
            // Request frame repeated while waiting for the receiver; its bytes 2 and 3 are also
            // the values the reply scans expect at those positions.
            byte[] YmmByte = new byte[]
            {
                0x41,0x54,0x01,0x00,0x00,0x00,0x08,0x55,
                0x0B,0x00,0x00,0x00,0x00,0x7A,0xAA,0x0D,0x0A
            };
            int packetNumber = 0;
            int packetCount = 0;
            int invertedPacketNumber;
            byte[] databin = new byte[1024];
            byte[] CRC = new byte[2];
            //开始命令
            byte[] openBytes = new byte[] { 0x41, 0x54, 0x2b, 0x43, 0x47, 0x0d, 0x0a };
            // The two commands are sent 50 ms apart, and the request frame follows 50 ms after the
            // second.
            Orbit.serialPort1.Write(openBytes, 0, openBytes.Length);
            System.Threading.Thread.Sleep(50);

            //开始准备文件
            byte[] open = new byte[] { 0x41, 0x54, 0x2b, 0x41, 0x54, 0x0d, 0x0a };
            //发送开始更新的命令
            Orbit.serialPort1.Write(open, 0, open.Length);

            string PathText = Orbit.PathText;
            // Opened before the try block, so the finally below closes it only when a failure
            // happens after this point.
            FileStream fileStream = new FileStream(PathText, FileMode.Open, System.IO.FileAccess.Read);

            //发送YmodemInitialPacket
            System.Threading.Thread.Sleep(50);
            Orbit.serialPort1.Write(YmmByte, 0, YmmByte.Length);

            try
            {
                int len, i;
                // The 15-second limit covers only the wait for 'C'; the block exchanges after it
                // are not timed by this timer.
                Dtimer.Start();
                while (true)
                {
                    len = Orbit.serialPort1.BytesToRead;
                    // Reads only once more than nine bytes are waiting; smaller amounts stay
                    // buffered and are read later together with newer bytes.
                    if (len > 9)
                    {
                        byte[] readdata2 = new byte[len];
                        Orbit.serialPort1.Read(readdata2, 0, len);//读buffer里数据
                        setindex = 0;
                        for (int k = 0; k < len; k++)
                        {
                            // Scans for a reply frame: 0x41, 0x54, YmmByte[2] and YmmByte[3] in a
                            // row, then any bytes up to a 0x01, then 0x43, the YMODEM 'C' that
                            // asks for CRC blocks. A wrong byte right after a matched 0x41, 0x54
                            // or YmmByte[2] restarts the scan and posts 失败 with Close enabled, yet
                            // polling continues and the timer keeps running.
                            switch (setindex)
                            {
                                case 0:
                                    if (readdata2[k] == 0x41) { setindex = 1; }
                                    break;
                                case 1:
                                    if (readdata2[k] == 0x54)
                                    {
                                        setindex = 2;
                                    }
                                    else
                                    {
                                        setindex = 0;
                                        Dispatcher.Invoke(
                                            new Action(
                                                delegate
                                                {
                                                    txtReceive.Text = "失败";
                                                    CloseButton.IsEnabled = true;
                                                }
                                                )
                                         );
                                    }
                                    break;
                                case 2:
                                    if (readdata2[k] == YmmByte[2]) { setindex = 3; }
                                    else
                                    {
                                        setindex = 0;
                                        Dispatcher.Invoke(
                                             new Action(
                                                 delegate
                                                 {
                                                     txtReceive.Text = "失败";
                                                     CloseButton.IsEnabled = true;
                                                 }
                                            )
                                      );
                                    }
                                    break;
                                case 3:
                                    if (readdata2[k] == YmmByte[3]) { setindex = 4; }
                                    else
                                    {
                                        setindex = 0;
                                        Dispatcher.Invoke(
                                             new Action(
                                                 delegate
                                                 {
                                                     txtReceive.Text = "失败";
                                                     CloseButton.IsEnabled = true;
                                                 }
                                            )
                                      );
                                    }
                                    break;
                                // Skips any bytes until a 0x01 arrives; the byte directly after it
                                // decides the result.
                                case 4:
                                    if (readdata2[k] == 0x01) { setindex = 5; }
                                    break;
                                case 5:
                                    if (readdata2[k] == 0x43)
                                    {
                                        setindex = 8;
                                        // Setting k to len exits the for loop. findEnd = 1 then
                                        // breaks the outer while after one more command write.
                                        k = len;
                                        findEnd = 1;
                                        Dtimer.Stop();
                                    }
                                    else { setindex = 0; }
                                    break;
                            }
                        }
                    }
                    // The request frame is written on every pass, about every 20 ms, whether or
                    // not anything was read.
                    Orbit.serialPort1.Write(YmmByte, 0, YmmByte.Length);
                    Thread.Sleep(20);

                    if (findEnd == 1)
                    { break; }
                }
                System.Threading.Thread.Sleep(30);
                // Block 0 is sent with number 0 and inverted 0xff; this call fills databin, sets
                // fileSizenum and sets the progress bar maximum, and the loop below depends on all
                // three.
                sendYmodemInitialPacket(2, packetNumber, 0xff, databin, 1024, PathText, fileStream, CRC, 2);
                // Gives the receiver 500 ms to answer block 0, then reads everything buffered in
                // one go. CANsendYmodemPacket discarded older input before sending, so only bytes
                // received since then are scanned.
                System.Threading.Thread.Sleep(500);
                len = Orbit.serialPort1.BytesToRead;
                byte[] readdata = new byte[len];
                Orbit.serialPort1.Read(readdata, 0, len);//读buffer里数据
                setindex = 0;
                if (len > 9)
                {
                    // Same header scan as the handshake, except that the byte after the 0x01 must
                    // be 0x06, the YMODEM acknowledgement. No message is posted here; the outcome
                    // rests on setindex reaching 8. With nine or fewer bytes the scan is skipped,
                    // setindex stays 0, and the check below fails the upload.
                    for (i = 0; i < len; i++)
                    {
                        switch (setindex)
                        {
                            case 0:
                                if (readdata[i] == 0x41) { setindex = 1; }
                                break;
                            case 1:
                                if (readdata[i] == 0x54)
                                {
                                    setindex = 2;
                                }
                                else
                                {
                                    setindex = 0;
                                    Dispatcher.Invoke(
                                         new Action(
                                             delegate
                                             {
                                             }
                                             )
                                     );
                                }
                                break;
                            case 2:
                                if (readdata[i] == YmmByte[2]) { setindex = 3; }
                                else
                                {
                                    setindex = 0;
                                }
                                break;
                            case 3:
                                if (readdata[i] == YmmByte[3]) { setindex = 4; }
                                break;
                            case 4:
                                if (readdata[i] == 0x01) { setindex = 5; }
                                break;
                            case 5:
                                if (readdata[i] == 0x06)
                                {
                                    setindex = 8;
                                    i = len;
                                }
                                else { setindex = 0; }
                                break;
                        }
                    }
                }
                else
                {
                    Console.WriteLine("长度不够");
                }

                // A failed match queues the failure on the UI thread and ends the upload here.
                if (setindex != 8)
                {
                    txtReceive.Dispatcher.BeginInvoke(
                        new Action(
                            delegate
                            {
                                txtReceive.Text = "失败";
                                CloseButton.IsEnabled = true;
                                thread1.Abort();
                                Orbit.serialPort1.Close();
                            }
                        ),
                    null);
                    return;
                }
                // Each pass reads up to 1024 bytes. A short final block is zero-padded, and a file
                // whose size is a multiple of 1024 ends when the next read returns 0.
                int bytesRead;
                do
                {
                    //从打开的文件中读取一个数据块
                    bytesRead = fileStream.Read(databin, 0, 1024);

                    //如果读取的字节为零，那么表明我们在文件的末尾
                    if (bytesRead == 0)
                        break;

                    //最后一个数据块，不到1024个字节，因此填充零
                    if (bytesRead != 1024)
                        for (int j = bytesRead; j < 1024; j++)
                            databin[j] = 0;

                    //再次发送信息包时重新计算包编号
                    packetNumber++;
                    packetCount++;
                    // Block numbers run 1 to 255, then 0, 1 and onward: the increment after 255
                    // gives 256, which wraps to 0. packetCount keeps counting without wrapping,
                    // for progress.
                    if (packetNumber > 255)
                    {
                        packetNumber = packetNumber - 256;
                    }
                    Console.WriteLine(packetNumber);
                    // Complement check byte: for block 3 it is 0xFF - 3 = 0xFC.
                    invertedPacketNumber = 0xff - packetNumber;
                    // A new CRC object, with a rebuilt table, is made for each block; the CRC
                    // covers all 1024 bytes including any padding.
                    Crc16Ccitt crc16Ccitt = new Crc16Ccitt(InitialCrcValue.Zeros);//CRC计算
                    CRC = crc16Ccitt.ComputeChecksumBytes(databin);
                    //使用1024字节的数据包重新发送信息包
                    CANsendYmodemPacket(2, packetNumber, invertedPacketNumber, databin, 1024, CRC, 2);

                    // CANsendYmodemPacket has already waited 100 ms after the last frame; whatever
                    // has arrived by then is read at once, and the acknowledgement must be in it.
                    len = Orbit.serialPort1.BytesToRead;
                    readdata = new byte[len];
                    Orbit.serialPort1.Read(readdata, 0, len);//读buffer里数据
                    setindex = 0;
                    if (len > 9)
                    {
                        // Looks for a reply frame whose length byte at offset 6 is 0x01 and whose
                        // first payload byte at offset 7 is 0x06; the bound i + 7 < len keeps
                        // every offset inside the array.
                        for (i = 0; i + 7 < len; i++)
                        {
                            //判断是否接收到ACK
                            if (readdata[i] == 0x41 && readdata[i + 1] == 0x54 && readdata[i + 6] == 0x01 && readdata[i + 7] == 0x06)
                            {
                                setindex = 8;
                                break;
                            }
                        }

                    }
                    else
                    {
                        Console.WriteLine("长度不够");
                    }
                    if (setindex != 8)
                    {
                        txtReceive.Dispatcher.BeginInvoke(
                            new Action(
                                delegate
                                {
                                    txtReceive.Text = "失败";
                                    CloseButton.IsEnabled = true;
                                    thread1.Abort();
                                    Orbit.serialPort1.Close();
                                }
                            ),
                        null);
                        Console.WriteLine(packetNumber + "-未接收到ACK");
                        return;
                    }

                    // Integer percentage of fileSizenum, which is the number of whole kilobytes
                    // plus two. For a 5000-byte file fileSizenum is 6, so after block 5 this gives
                    // 5 * 100 / 6 = 83.
                    percent = packetCount * 100 / fileSizenum;//进度条
                    // The delegate captures the packetCount variable and reads the percent field,
                    // so it shows whatever they hold when it runs on the UI thread.
                    progressBar1.Dispatcher.BeginInvoke(
                        new Action(
                            delegate//lambda
                            {
                                // The bar's Maximum was set to fileSizenum in
                                // sendYmodemInitialPacket.
                                progressBar1.Value = packetCount;
                                txtReceive.Text = percent + "%";
                            }
                        )
                    );
                } while (1024 == bytesRead);
                //再次发送文件终止信息包之前等待50ms
                System.Threading.Thread.Sleep(50);

                // This reuses the short frame from CANsendYmodemPacket with 0x04 as its single
                // payload byte, which is the YMODEM end-of-transmission marker. The frame is
                // shared state, so its byte 7 stays 0x04 until the next packet sets it again.
                // As on the serial path, it is sent twice: the receiver answers the first.
                YmmTop[7] = 0x04;
                //完成传送之后发送结束标志
                Orbit.serialPort1.Write(YmmTop, 0, YmmTop.Length);
                System.Threading.Thread.Sleep(50);
                Orbit.serialPort1.Write(YmmTop, 0, YmmTop.Length);

                // Copies the data-block count for the final progress step; packetNumber and the
                // buffers are then reset so that the closing block is block 0 with 1024 zero
                // bytes.
                int packetNumberUI = packetCount;
                //计算值为零的文件终止信息包使用1024字节的数据包
                packetNumber = 0;
                //反向值可按照‘0XFF - packetNumber’方式计算
                invertedPacketNumber = 0xff;
                databin = new byte[1024];
                CRC = new byte[2];
                //发送会话的最后一个终止信息包
                sendYmodemClosingPacket(2, packetNumber, invertedPacketNumber, databin, 1024, CRC, 2);

                //设置进度条100%
                percent = (packetNumberUI + 1) * 100 / fileSizenum;
                // For the 5000-byte example, (5 + 1) * 100 / 6 = 100, and the bar reaches its
                // maximum of 6.
                progressBar1.Dispatcher.BeginInvoke(
                    new Action(
                        delegate
                        {
                            progressBar1.Value = (packetNumberUI + 1);
                            txtReceive.Text = percent + "%";
                        }
                    )
                );
            }
            catch (TimeoutException)
            {
                // A timeout ends the upload and is shown in the dialog.
                txtReceive.Dispatcher.BeginInvoke(new Action(delegate { txtReceive.Text = "其他错误！"; CloseButton.IsEnabled = true; }));
                return;
            }
            finally
            {
                // Runs on every exit from the try, including the early returns after a missing
                // acknowledgement; the success message below is reached only when the try
                // completes.
                fileStream.Close();
                findEnd = 0;
            }
            //文件上传和查询成功提示
            txtReceive.Dispatcher.BeginInvoke(
                new Action(
                delegate
                {
                    txtReceive.Text = "成功"; CloseButton.IsEnabled = true;
                }
                    )
        );
        }

        /// <summary>
        /// UART-mode worker: the same YMODEM sequence as the CAN worker, but blocks go out as raw
        /// bytes and replies are read one byte at a time with ReadByte. ReadByte blocks until a
        /// byte arrives or the port's read timeout raises the TimeoutException caught below.
        /// </summary>
        private void YmodemUploadFile()      //串口发送，非CAN的YmodemUploadFile方法
        {
            int findEnd = 0;
            byte CmpBt;

            int packetNumber = 0;
            int packetCount = 0;
            int invertedPacketNumber;
            byte[] databin = new byte[1024];
            byte[] CRC = new byte[2];
            // Request written while waiting for the receiver; these are the same eight bytes that
            // YmmByte carries as payload in CAN mode.
            byte[] YmmPackage = new byte[]
            {
                0x55,0x0B,0x00,0x00,0x00,0x00,0x7A,0xAA
			};
            string PathText = Orbit.PathText;
            FileStream fileStream = new FileStream(PathText, FileMode.Open, System.IO.FileAccess.Read);
            try
            {
                int len;
                Dtimer.Start();
                // Every 50 ms: with nothing waiting, the request is written. With bytes waiting,
                // they are all read and only the first is checked, so the 0x43 must be the first
                // byte of a read. Otherwise the request is resent and the input discarded,
                // dropping anything that arrived in between.
                while (findEnd == 0)
                {
                    len = Orbit.serialPort1.BytesToRead;
                    if (len > 0)
                    {
                        byte[] readdata2 = new byte[len];
                        Orbit.serialPort1.Read(readdata2, 0, len);//读buffer里数据
                        if (readdata2[0] == 0x43)
                        {
                            findEnd = 1;
                            Dtimer.Stop();
                        }
                        else
                        {
                            //串口命令
                            Orbit.serialPort1.Write(YmmPackage, 0, YmmPackage.Length);//发送下载命令到下位机
                            Orbit.serialPort1.DiscardInBuffer();                         //清除上次的接收缓存
                        }

                    }
                    else
                    {
                        Orbit.serialPort1.Write(YmmPackage, 0, YmmPackage.Length);
                    }
                    Thread.Sleep(50);
                }
                //文件路径，上传文件数据，串口，下载开始字符
                sendYmodemInitialPacket(2, packetNumber, 0xff, databin, 1024, PathText, fileStream, CRC, 2);


                //判断应答码是否等于0x06
                if (Orbit.serialPort1.ReadByte() != 0x06)
                {
                    // The receiver must acknowledge block 0 with 0x06 and then send 0x43 to ask
                    // for the data blocks; if either byte differs, the upload ends with 失败.
                    txtReceive.Dispatcher.BeginInvoke(
                        new Action(
                            delegate
                            {
                                txtReceive.Text = "失败";
                                CloseButton.IsEnabled = true;
                                thread1.Abort();
                                Orbit.serialPort1.Close();
                            }
                        ),
                    null);
                    return;
                }
                CmpBt = (byte)Orbit.serialPort1.ReadByte();
                Console.WriteLine(CmpBt);
                //判断应答码是否等于0x43
                if (CmpBt != 0x43)
                {
                    txtReceive.Dispatcher.BeginInvoke(
                        new Action(
                            delegate
                            {
                                txtReceive.Text = "失败";
                                CloseButton.IsEnabled = true;
                                thread1.Abort();
                                Orbit.serialPort1.Close();
                            }
                        ),
                    null);
                    return;
                }

                int bytesRead;
                do
                {
                    //从打开的文件中读取一个数据块
                    bytesRead = fileStream.Read(databin, 0, 1024);
                    //如果读取的字节为零，那么表明我们在文件的末尾
                    if (bytesRead == 0)
                        break;
                    //最后一个数据块，不到1024个字节，因此填充零
                    if (bytesRead != 1024)
                        for (int j = bytesRead; j < 1024; j++)
                            databin[j] = 0;
                    //再次发送信息包时重新计算包编号
                    packetNumber++;
                    packetCount++;
                    if (packetNumber > 255)
                    {
                        packetNumber = packetNumber - 256;
                    }
                    Console.WriteLine(packetNumber);
                    invertedPacketNumber = 0xff - packetNumber;
                    Crc16Ccitt crc16Ccitt = new Crc16Ccitt(InitialCrcValue.Zeros);//CRC计算
                    CRC = crc16Ccitt.ComputeChecksumBytes(databin);
                    //使用1024字节的数据包重新发送信息包
                    Thread.Sleep(10);
                    // The block is sent 10 ms after its CRC is computed, then 100 ms pass before
                    // ReadByte waits for the single reply byte, which must be 0x06.
                    sendYmodemPacket(2, packetNumber, invertedPacketNumber, databin, 1024, CRC, 2);
                    Thread.Sleep(100);
                    if (Orbit.serialPort1.ReadByte() != 0x06)
                    {
                        //判断应答码是否等于0x06
                        txtReceive.Dispatcher.BeginInvoke(
                            new Action(
                                delegate
                                {
                                    txtReceive.Text = "失败";
                                    CloseButton.IsEnabled = true;
                                    thread1.Abort();
                                    Orbit.serialPort1.Close();
                                }
                            ),
                        null);
                        return;
                    }

                    percent = packetCount * 100 / fileSizenum;//进度条
                    progressBar1.Dispatcher.BeginInvoke(
                        new Action(
                            delegate//lambda
                            {
                                progressBar1.Value = packetCount;
                                txtReceive.Text = percent + "%";
                            }
                        )
                    );

                } while (1024 == bytesRead);

                // End of transmission is sent twice, 50 ms apart: the reply to the first is read
                // and ignored, and no reply to the second is read before the closing block.
                Orbit.serialPort1.Write(new byte[] { 0x04 }, 0, 1);
                System.Threading.Thread.Sleep(50);
                //读取应答码
                Orbit.serialPort1.ReadByte();

                Orbit.serialPort1.Write(new byte[] { 0x04 }, 0, 1);

                System.Threading.Thread.Sleep(50);
                int packetNumberUI = packetCount;
                //计算值为零的文件终止信息包使用1024字节的数据包
                packetNumber = 0;
                //反向值可按照‘0XFF - packetNumber’方式计算
                invertedPacketNumber = 0xff;
                // Closing block 0 of zeros; no reply is read after it, and the method goes on to
                // report success.
                databin = new byte[1024];
                CRC = new byte[2];
                //发送会话的最后一个终止信息包
                sendYmodemClosingPacket(2, packetNumber, invertedPacketNumber, databin, 1024, CRC, 2);

                //设置进度条100%
                percent = (packetNumberUI + 1) * 100 / fileSizenum;
                progressBar1.Dispatcher.BeginInvoke(
                    new Action(
                        delegate
                        {
                            progressBar1.Value = (packetNumberUI + 1);
                            txtReceive.Text = percent + "%";
                        }
                    )
                );
            }
            catch (TimeoutException)
            {
                txtReceive.Dispatcher.BeginInvoke(new Action(delegate { txtReceive.Text = "其他错误！"; CloseButton.IsEnabled = true; }));
                return;
            }
            finally
            {
                // Closes the file whether the try finishes, returns early or throws.
                fileStream.Close();
            }
            //文件上传和查询成功提示
            txtReceive.Dispatcher.BeginInvoke(
                new Action(
                delegate
                {
                    // Unlike the CAN worker, success here also aborts the worker thread and closes
                    // the serial port from the UI thread.
                    txtReceive.Text = "成功";
                    CloseButton.IsEnabled = true;
                    thread1.Abort();
                    Orbit.serialPort1.Close();
                }
                    )
        );
        }

        /// <summary>
        /// 发送CANYmodem数据包
        /// </summary>
        /// <param name="STX"></param>
        /// <param name="packetNumber"></param>
        /// <param name="invertedPacketNumber"></param>
        /// <param name="databin"></param>
        /// <param name="dataSize"></param>
        /// <param name="CRC"></param>
        /// <param name="crcSize"></param>
        private void CANsendYmodemPacket(byte STX, int packetNumber, int invertedPacketNumber, byte[] databin, int dataSize, byte[] CRC, int crcSize)
        {
            // Sends one YMODEM block as frames. First the start byte goes alone in YmmTop with
            // length 1. Then packet number, inverted number, data and CRC are split into
            // eight-byte Ymmdata frames. There are 50 ms pauses before and after the start frame
            // and 100 ms after the last frame.
            System.Threading.Thread.Sleep(50);

            //串口前置后缀数据
            //Start of Header
            //Packet Number
            //Inverted Packet Number
            Orbit.serialPort1.DiscardInBuffer();
            // Input is discarded just before this, so a caller's read after the method returns
            // sees only bytes received while and after these frames go out. YmmTop is a field, so
            // byte 7 keeps this start byte until it is set again.
            YmmTop[7] = STX;
            Orbit.serialPort1.Write(YmmTop, 0, YmmTop.Length);
            System.Threading.Thread.Sleep(50);

            //STX,PacketNumber,InvertedPacketNumber.....Databin....CRC三部分组成新Byte[]掉CAN的Write方法
            byte[] serialpre = new byte[2];
            serialpre[0] = (byte)packetNumber;
            serialpre[1] = (byte)invertedPacketNumber;

            byte[] temp = serialpre.Concat(databin).ToArray();//根据串口数据封装YmmByte数据包格式
            // The result is always 2 + databin.Length + CRC.Length bytes long.
            byte[] temp1 = temp.Concat(CRC).ToArray();//Linq合并Byte[]

            // For a 1024-byte block, temp1 is 2 + 1024 + 2 = 1028 bytes long: 128 full frames and
            // 4 remaining bytes.
            int max = temp1.Length / 8;//完整的8字节帧数
            int cha = temp1.Length % 8;//剩余的字节数
            Ymmdata[6] = 0x08;//帧数据长度
            // Full frames reuse Ymmdata in place, overwriting only the length and bytes 7 to 14.
            // Bytes 15 and 16 keep the 0x0D 0x0A from the field initialiser, so each full write
            // sends all 17 bytes.
            for (var m = 0; m < max; m++)//循环分割数据，每8个字节设置固定长度和结尾，循环发送数据
            {
                for (var n = 0; n < 8; n++)
                {
                    Ymmdata[7 + n] = temp1[m * 8 + n];
                }
                Orbit.serialPort1.Write(Ymmdata, 0, Ymmdata.Length);//每次循环数据写入串口
            }
            // The remainder frame carries length cha, with 0x0D 0x0A right after its payload, and
            // only 9 + cha bytes are written. With cha = 4 that is 13 bytes, and the terminators
            // land at 11 and 12, leaving bytes 15 and 16 intact for the next block's full frames.
            if (cha != 0)
            {
                for (var n = 0; n < cha; n++)
                {
                    Ymmdata[7 + n] = temp1[max * 8 + n];
                }
                Ymmdata[6] = (byte)cha;
                Ymmdata[7 + cha] = 0x0D;
                Ymmdata[7 + cha + 1] = 0x0A;
                Orbit.serialPort1.Write(Ymmdata, 0, (9 + cha));
            }
            System.Threading.Thread.Sleep(100);
        }

        //串口发送数据方法
        private void sendYmodemPacket(byte STX, int packetNumber, int invertedPacketNumber, byte[] databin, int dataSize, byte[] CRC, int crcSize)
        {
            //Start of Header
            Orbit.serialPort1.Write(new byte[] { STX }, 0, 1);

            //Packet Number
            Orbit.serialPort1.Write(new byte[] { (byte)packetNumber }, 0, 1);

            //Inverted Packet Number
            Orbit.serialPort1.Write(new byte[] { (byte)invertedPacketNumber }, 0, 1);

            //Databin
            Orbit.serialPort1.Write(databin, 0, dataSize);


            // Completes the raw block: header byte, number, inverted number, dataSize data bytes
            // and crcSize CRC bytes, written back to back with no pause; with the arguments used
            // here that is 1 + 1 + 1 + 1024 + 2 = 1029 bytes.
            Orbit.serialPort1.Write(CRC, 0, crcSize);
        }

        //Ymodem封装，获取文件大小得出一共要发送的数据
        private void sendYmodemInitialPacket(byte STX, int packetNumber, int invertedPacketNumber, byte[] databin, int dataSize, string path, FileStream fileStream, byte[] CRC, int crcSize)
        {
            //获取文件名称
            string fileName = System.IO.Path.GetFileName(path);
            //获取文件大小
            var fileSize = fileStream.Length;
            string fileSizeStr = fileSize.ToString();
            // The size goes into the block as decimal text, and the same string is parsed to the
            // int used for the block count.
            int fileSizeInt = int.Parse(fileSizeStr);
            //计算总共帧数
            fileSizenum = fileSizeInt / 1024 + 2;
            // fileSizenum is the number of whole kilobytes plus two; for 5000 bytes, 4 + 2 = 6. It
            // becomes the progress bar maximum and the divisor of every percentage.
            Console.WriteLine(fileSizenum);
            // Queued rather than waited for, so the maximum is set on the UI thread some time
            // after the worker has moved on.
            progressBar1.Dispatcher.BeginInvoke(
                new Action(
                    delegate//lambda
                    {
                        progressBar1.Maximum = fileSizenum;
                        txtReceive.Text = "0%";
                    }
                )
            );
            //将文件名添加到信息包的数据块中
            int i;
            // Block 0 holds the file name, a 0, the decimal size, a 0, and then zeros; each char
            // is cast to its low byte, and both loops also stop at an embedded '\0'. For a.bin of
            // 5000 bytes: bytes 0 to 4 hold the name, byte 5 is 0, bytes 6 to 9 hold
            // '5','0','0','0', byte 10 is 0, and bytes 11 to 1023 are zeroed.
            for (i = 0; i < fileName.Length && fileName[i] != '\0'; i++)
                databin[i] = (byte)fileName[i];
            databin[i] = 0;

            //计算可以传输文件的数据量    获取文件大小字节前的填充
            int j;
            for (j = 0; j < fileSizeStr.Length && fileSizeStr[j] != '\0'; j++)
                databin[i + 1 + j] = (byte)fileSizeStr[j];
            databin[i + 1 + j] = 0;


            //将数据块的剩余区域填充为零 数据区域不存在最后一个数据包
            for (int k = i + 1 + j + 1; k < dataSize; k++)
                databin[k] = 0;

            // CRC is a parameter, so assigning it replaces only the local reference; the caller's
            // array is left as it was, and the new checksum goes out with this send.
            Crc16Ccitt crc16Ccitt = new Crc16Ccitt(InitialCrcValue.Zeros);//CRC计算
            CRC = crc16Ccitt.ComputeChecksumBytes(databin);

            // Picks the framing by Orbit.PortMode, the same test the constructor used to choose
            // the worker.
            if (Orbit.PortMode == ComPortMode.UART)
            {
                //发送信息包
                sendYmodemPacket(STX, packetNumber, invertedPacketNumber, databin, dataSize, CRC, crcSize);
            }
            else
            {
                //发送CAN的ymodem数据包
                CANsendYmodemPacket(STX, packetNumber, invertedPacketNumber, databin, dataSize, CRC, crcSize);
            }
        }

        /// <summary>
        /// 发送升级终止数据包
        /// </summary>
        /// <param name="STX"></param>
        /// <param name="packetNumber"></param>
        /// <param name="invertedPacketNumber"></param>
        /// <param name="databin"></param>
        /// <param name="dataSize"></param>
        /// <param name="CRC"></param>
        /// <param name="crcSize"></param>
        private void sendYmodemClosingPacket(byte STX, int packetNumber, int invertedPacketNumber, byte[] databin, int dataSize, byte[] CRC, int crcSize)
        {
            // For the all-zero block the callers pass, with a zero start value, this CRC comes out
            // as { 0x00, 0x00 }.
            Crc16Ccitt crc16Ccitt = new Crc16Ccitt(InitialCrcValue.Zeros);//CRC计算
            CRC = crc16Ccitt.ComputeChecksumBytes(databin);

            if (Orbit.PortMode == ComPortMode.UART)
            {
                //发送信息包
                sendYmodemPacket(STX, packetNumber, invertedPacketNumber, databin, dataSize, CRC, crcSize);
            }
            else
            {
                //发送CAN的ymodem数据包
                CANsendYmodemPacket(STX, packetNumber, invertedPacketNumber, databin, dataSize, CRC, crcSize);
            }
        }
        #region 声明全局变量
        /// <summary>
        /// Last computed progress percentage; the worker writes it and the UI delegates read it
        /// when they run.
        /// </summary>
        int percent;//串口中发送百分比
        byte[] CANGetCode = new byte[]
        {
            0x41,0x54,0x01,0x00,0x00,0x00,0x08,0x55,
            0x01,0x00,0x00,0x00,0x00,0xD3,0xAA,0x0D,0x0A
        };//CanYmodem方式的OBC升级命令

        /// <summary>
        /// Frame buffer reused by CANsendYmodemPacket: bytes 0 to 5 are a fixed header, byte 6 the
        /// payload length, bytes 7 to 14 the payload and bytes 15 and 16 the 0x0D 0x0A terminator.
        /// The initial payload is overwritten on first use.
        /// </summary>
        byte[] Ymmdata = new byte[]
        {
            0x41,0x54,0x01,0x00,0x00,0x00,0x08,0x55,
            0x0B,0x00,0x00,0x00,0x00,0x7A,0xAA,0x0D,0x0A
        };//封装Ymodem文件数据

        /// <summary>
        /// Set by sendYmodemInitialPacket and used as the progress bar maximum and the percentage
        /// divisor; it is 0 until that call.
        /// </summary>
        int fileSizenum;

        /// <summary>
        /// One-byte frame with length 1 at byte 6 and its payload at byte 7. CANsendYmodemPacket
        /// writes the start byte there, and the CAN worker writes 0x04 there.
        /// </summary>
        private byte[] YmmTop = new byte[]
        {
            0x41,0x54,0x01,0x00,0x00,0x00,0x01,0x02,0x0D,0x0A
        };//完成升级的标志
        #endregion
    }
}
