/*
 * Drives a device bootloader over a serial port supplied by the caller. Every binary command is
 * framed by BuildCommandBuffer with a header, a length, a fixed user byte, the command byte, the
 * payload and an XOR checksum. SendData writes a frame and waits for a 6-byte reply, retrying
 * until it gets one or isCancel is set. SendWriteCMD cuts the image into 64-byte blocks addressed
 * by a page and address byte, writes each block, reads it back through ReadData, compares them and
 * updates progress. The public isCancel and progress fields are shared with the caller's threads,
 * and AppendLog records traffic in a log file.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO.Ports;
using System.Threading;

namespace SerialBootLoader
{
    class SerialBootLoader
    {
        private const byte CMD_HEADER = 0xFE;   // ヘッダ
        private const byte CMD_CMD1 = 0x4D;     // 決め打ちコマンド
        private const byte CMD_RECVSIZE = 0x06; // ACK/NAKのサイズ

        private const byte CMD_WRITE = 0x01;    // 書き込みコマンド
        private const byte CMD_READ = 0x02;     // 読み込みコマンド
        private const byte CMD_ENABLE = 0x03;   // ブート有効化コマンド
        private const byte CMD_HANDSHAKE = 0x04;// ハンドシェイクコマンド
        private const byte CMD_REBOOT = 0x10;   // リブートコマンド

        private const byte CMD_READ_SUCCESS = 0x00;     // 読み込み成功
        private const byte CMD_READ_MASK = 0x80;        // 読み込み成功時ビットマスク

        private const byte CMD_ADDR_LEN = 0x02; // アドレスの長さ（2byte固定）
        /// <summary>
        /// Size of one data block in a write or read-back frame.
        /// </summary>
        private const byte CMD_SPLITDATASIZE = 0x40;    // 分割サイズ
        private const int CMD_DATASIZE_MAX = 262144;    // 16 page values × 256 addr values × 64-byte blocks
        /// <summary>
        /// The page byte steps 0x00, 0x10 … 0xF0, which is 16 values; after 0xF0 it returns to 0
        /// and the address byte goes up by one.
        /// </summary>
        private const byte CMD_ADDR_INCREMENT = 0x10;   // アドレスインクリメント値
        private const byte CMD_PAGE_MAX = 0xF0;         // ページの最大値

        private SerialPort serialPort;
        public bool isOpen = false;
        /// <summary>
        /// Percentage in the range 0 to below 100, written by SendWriteCMD and polled by the form.
        /// </summary>
        public double progress = 0;
        /// <summary>
        /// While true, SendData and ReadData stop retrying and SendWriteCMD throws at its next
        /// byte.
        /// </summary>
        public bool isCancel;

        public void SetSerialPort(SerialPort sp)
        {
            this.serialPort = sp;
        }

        public void AppendLog(string text)
        {
            // Appends to SerialBootLoader.log in the executable's folder, creating the file if
            // needed; each call opens and closes the file.
            System.IO.File.AppendAllText(System.IO.Path.Combine(Application.StartupPath, "SerialBootLoader.log"), text);
        }

        /// <summary>
        /// The header is left out of the checksum; for example, command 0x04 with payload {0x02}
        /// gives FE 01 4D 04 02 4A, since 0x01 ^ 0x4D ^ 0x04 ^ 0x02 = 0x4A; the length byte is a
        /// cast, so it holds payload sizes up to 255.
        /// </summary>
        private byte[] BuildCommandBuffer(byte cmd, byte[] data)
        {
            List<byte> olData = new List<byte>();
            byte chk = 0x00;

            olData.Add(CMD_HEADER);         //[0]  ヘッダ[1byte]
            olData.Add((byte)data.Length);  //[1]  データ長[1byte]
            olData.Add(CMD_CMD1);           //[2]  ユーザーコマンド[1byte]
            olData.Add(cmd);                //[3]  コマンド[1byte]
            for (int i = 0; i < data.Length; i++)//[4]〜  データ[n byte]
            {
                olData.Add(data[i]);
            }

            // チェックサムは1番目以降のbyteを各bitで排他的ORしたもの
            for (int i = 1; i < olData.Count; i++)
            {
                chk = (byte)(chk ^ olData[i]);
            }
            olData.Add(chk);            //[最後] ハッシュ[1byte]

            return olData.ToArray();
        }

        /// <summary>
        /// Sends a read request for one block and parses the reply: header, length L, user byte,
        /// command 0x82, status 0x00, L-1 data bytes and a checksum over everything after the
        /// header; any mismatch or read timeout drains the input and repeats the request 10 ms
        /// later, and the method returns null only once isCancel is set.
        /// </summary>
        private byte [] ReadData(byte page, byte addr)
        {
            byte[] olArg = new byte[CMD_ADDR_LEN] { page, addr };
            byte[] olData;
            byte[] olBuff;
            byte chk;

            olData = BuildCommandBuffer(CMD_READ, olArg);
            while (!isCancel)
            {
                chk = 0x00;
                try
                {
                    serialPort.Write(olData, 0, olData.Length);

                    // レスポンスヘッダチェック
                    if (serialPort.ReadByte() != CMD_HEADER)
                        throw new Exception();
                    // BUFFサイズを引き取る   A - 1
                    olBuff = new byte[serialPort.ReadByte() - 1];
                    // BUFFのサイズは-1で返ってくるので、ここでチェックサムに計算に+1
                    chk = (byte)(olBuff.Length + 1);
                    // レスポンスユーザーチェック
                    if (serialPort.ReadByte() != CMD_CMD1)
                        throw new Exception();
                    chk ^= CMD_CMD1;
                    // レスポンスコマンドチェック
                    if (serialPort.ReadByte() != (CMD_READ | CMD_READ_MASK))
                        throw new Exception();
                    chk ^= (CMD_READ | CMD_READ_MASK);
                    // レスポンス値チェック
                    if (serialPort.ReadByte() != CMD_READ_SUCCESS)
                        throw new Exception();
                    chk ^= CMD_READ_SUCCESS;

                    // BUFFを引き取る
                    for (int index = 0; index < olBuff.Length; index++)
                    {
                        olBuff[index] = (byte)serialPort.ReadByte();
                        chk ^= olBuff[index];
                    }
                    // チェックサムチェック
                    if (chk != serialPort.ReadByte())
                        throw new Exception();

                    return olBuff;
                }
                catch
                {
                    AppendLog("ERROR:Timeout\r\n");
                    // Draining leftover bytes keeps the next attempt from parsing the tail of this
                    // failed reply.
                    string buff = serialPort.ReadExisting();
                    System.Console.Write("recv buff clear" + buff);
                    AppendLog("recv buff clear" + buff + "\r\n");
                    Thread.Sleep(10);
                    continue;
                }
            }
            return null;
        }

        /// <summary>
        /// The six reply bytes are logged but not checked; a read timeout resends the whole frame
        /// after one second, and cancellation returns without an error.
        /// </summary>
        private void SendData(byte[] snddata)
        {
            while (!isCancel)
            {
                try
                {
                    byte[] recvack = new byte[CMD_RECVSIZE];
                    serialPort.Write(snddata, 0, snddata.Length);
                    AppendLog("SND:" + BitConverter.ToString(snddata) + "\r\n");
                    for (int index = 0; index < CMD_RECVSIZE; index++)
                    {
                        recvack[index] = (byte)serialPort.ReadByte();
                    }
                    AppendLog("RCV:" + BitConverter.ToString(recvack) + "\r\n");
                }
                catch
                {
                    AppendLog("ERROR:Timeout(SendData)\r\n");
                    Thread.Sleep(1000);
                    continue;
                }
                break;
            }

        }

        /// <summary>
        /// Trace for a 150-byte image: blocks of 64, 64 and 22 bytes are sent at pages 0x00, 0x10
        /// and 0x20 with address 0; after the last byte the buffer shrinks to 150+2-149-1 = 2 and
        /// the loop ends. An empty image sends nothing.
        /// </summary>
        public void SendWriteCMD(byte[] data)
        {
            Int64 index = 0;
            byte page = 0x00;
            byte addr = 0x00;
            byte[] iarg;

            // 262144 bytes fill every page and address pair: 16 × 256 × 64.
            if (data.Length > CMD_DATASIZE_MAX) throw new Exception();
            progress = 0;
            if (data.Length > CMD_SPLITDATASIZE)
                iarg = new byte[CMD_SPLITDATASIZE + CMD_ADDR_LEN];
            else
                iarg = new byte[data.Length + CMD_ADDR_LEN];
            // 先頭2バイトはアドレス
            for (Int64 i = 0; i < data.Length; i++)
            {
                iarg[index + CMD_ADDR_LEN] = data[i];
                index++;
                // Progress is computed per byte before the block is sent, so it never reaches 100.
                progress = (double)i / data.Length * 100;
                if (isCancel) throw new Exception();

                // 書き込み後に読み出して内容を照合する
                if (index >= iarg.Length-CMD_ADDR_LEN)
                {
                    
                    
                    iarg[0] = page;
                    iarg[1] = addr;
                    
                    SendData(BuildCommandBuffer(CMD_WRITE, iarg));
                    

                    // The comparison below covers iarg's two address bytes too, so the read-back
                    // reply must start with the same page and address followed by the same data.
                    byte[] recv_data = ReadData(page, addr);
                    if (recv_data == null)
                    {
                        // null means isCancel was set while reading back, so the write stops
                        // without an error.
                        break;
                    }
                    for (Int64 j = 0; j < iarg.Length; j++)
                    {
                        if (iarg[j] != recv_data[j])
                        {
                            throw new Exception();
                        }
                    }

                    if (page < CMD_PAGE_MAX)
                        page += CMD_ADDR_INCREMENT;
                    else
                    {
                        page = 0;
                        addr += 1;
                    }

                    // Sizes the next buffer to a full block or to exactly the bytes left:
                    // data.Length - i - 1 data bytes plus the two address bytes.
                    if (data.Length - i > CMD_SPLITDATASIZE)
                        iarg = new byte[CMD_SPLITDATASIZE + CMD_ADDR_LEN];
                    else
                        iarg = new byte[data.Length + CMD_ADDR_LEN - i - 1];
                    index = 0;
                }
            }
        }
    

        public void SendLoadCMD()
        {
            // A plain-text command, whose ACK is read and not checked. The sleep gives the unit
            // 1 s before the raw bootloader byte.
            serialPort.Write("LOAD\r\n");
            Thread.Sleep(200);
            serialPort.ReadExisting();
            Thread.Sleep(1000);
        }
        public void SendBootLoaderCMD()
        {
            // Sent as a single raw byte, without a frame and without reading any reply.
            byte[] arg = new byte[] { 0xF8 };
            serialPort.Write(arg, 0, arg.Length);
        }
        public void SendRebootCMD()
        {
            byte[] arg = new byte[1];
            SendData(BuildCommandBuffer(CMD_REBOOT, arg));
        }
        public void SendHandShakeCMD()
        {
            byte[] arg = new byte[1] { 0x02 };
            SendData(BuildCommandBuffer(CMD_HANDSHAKE, arg));
        }
        public void SendEnableCMD()
        {
            // An empty payload still makes a full frame: FE 00 4D 03 4E.
            byte[] arg = new byte[0];
            SendData(BuildCommandBuffer(CMD_ENABLE, arg));
        }

        /// <summary>
        /// Opens its own port with a 1000 ms read timeout and no write timeout, unlike the port
        /// given through SetSerialPort.
        /// </summary>
        public void Open(string portname)
        {
            AppendLog(portname + " Open\r\n");
            serialPort = new SerialPort(portname, 115200, Parity.None, 8, StopBits.One);
            serialPort.Open();
            serialPort.ReadTimeout = 1000;
            isOpen = true;
        }
        public void Close()
        {
            serialPort.Close();
            AppendLog(serialPort.PortName + " Close\r\n");
            isOpen = false;
        }

        public void Write(String data)
        {
            serialPort.Write(data);
        }
        public void Write(byte[] buffer, int offset, int count)
        {
            serialPort.Write(buffer, offset, count);
        }
        /// <summary>
        /// Returns only what is already buffered, without waiting.
        /// </summary>
        public String Read()
        {
            return serialPort.ReadExisting();
        }

        /// <summary>
        /// Blocks until a newline arrives or the port's read timeout throws.
        /// </summary>
        public String ReadLine()
        {
            return serialPort.ReadLine();
        }
    }   


}
