/*
 * Changes and reads device settings over serial with text commands. SerialSetting.Connect scans
 * every port, opens each at 115200 8N1 with 500 ms timeouts, sends CONNECT and keeps the first
 * port whose reply after 200 ms is exactly "ACK\r\n". MasterSetup and SlaveSetup check argument
 * ranges, convert channel and PAN numbers to the values sent, connect, send one comma-separated
 * line, and close the port in a finally block. Failures surface as exceptions whose message names
 * the bad argument, or "ack" or "connect".
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace SerialBootLoader
{
    class SerialSetting
    {
        /// <summary>
        /// Channels 1 to 16 are sent with CH_OFFSET added, so 1 becomes 11 and 16 becomes 26.
        /// </summary>
        public const int CH_MAX = 16;
        public const int CH_MIN = 1;
        public const int CH_OFFSET = 10;

        /// <summary>
        /// PAN numbers 1 to 65535 are sent with PAN_OFFSET added, giving 0 to 65534.
        /// </summary>
        public const int PAN_MAX = 65535;
        public const int PAN_MIN = 1;
        public const int PAN_OFFSET = -1;

        public const int ID_MAX = 16;
        public const int ID_MIN = 1;

        public const int CALL_MAX = 10;
        public const int CALL_MIN = 1;
        
        public const int CH_COLUMM = 1;
        public const int PAN_COLUMM = 2;
        public const int ID_COLUMM = 3;

        public const int RHYTHM1_COLUMM = 3;

        public const int RHYTHM2_COLUMM = 4;


        /// <summary>
        /// Set by Connect just before Open, so Open always uses the port currently being tried.
        /// </summary>
        private string portname;
        protected SerialPort serialPort = new SerialPort();

        public bool Connect()
        {
            string[] ports = SerialPort.GetPortNames();
            foreach (string port in ports)
            {
                try
                {
                    portname = port;
                    Open();
                    Write("CONNECT\r\n");
                    System.Threading.Thread.Sleep(200);
                    // Only an exact match counts, so a reply with extra text or one not complete
                    // after 200 ms fails; ports that throw are skipped, and when no port matches,
                    // the method returns false with every port it tried closed.
                    if (Read() == "ACK\r\n")
                    {
                        // The matching port is left open for the caller's next command.
                        return true;
                    }
                }
                catch
                {
                    ;
                }
                Close();
            }
            return false;
        }
        public void Open()
        {
            serialPort = new SerialPort(portname, 115200, Parity.None, 8, StopBits.One);
            serialPort.Open();
            serialPort.WriteTimeout = 500;
            serialPort.ReadTimeout = 500;
        }

        public void Close()
        {

            serialPort.Close();
        }

        public void Write(string cmd)
        {
            serialPort.Write(cmd);
            System.Console.Write(cmd);
        }

        public string Read()
        {
            // Returns only what has arrived so far, so callers sleep before reading.
            string recvdata = serialPort.ReadExisting();
            System.Console.Write(recvdata);
            return recvdata;
        }

        public string ReadLine()
        {
            return serialPort.ReadLine();
        }

    }





    class MasterSetup : SerialSetting
    {
        const string SET_COMMAND = "SET";
        const string GET_COMMAND = "GET";
        const string REBOOT_COMMAND = "REBOOT";
        const string CRLF_COMMAND = "\r\n";
        /// <summary>
        /// 親機　
        /// CHはcalvinor仕様に合わせて1-16だが、内部では10-25に変換する。
        /// PANは画面では1-65535、内部では0-65534とする
        /// 呼出番号 1-10
        /// </summary>
        public void SetSetting(int ch,int pan,int rhythm1,int rhythm2)
        {
            bool result = false;
            if (ch < CH_MIN || ch > CH_MAX)
            {
                throw new Exception("ch");
            }
            if (pan < PAN_MIN || pan > PAN_MAX)
            {
                throw new Exception("pan");
            }
            if (rhythm1 < CALL_MIN || rhythm1 > CALL_MAX)
            {
                throw new Exception("rhythm1");
            }
            if (rhythm2 < CALL_MIN || rhythm2 > CALL_MAX)
            {
                throw new Exception("rhythm2");
            }

            // For example ch 5, pan 100, rhythm1 2 and rhythm2 3 produce the line SET,15,99,2,3
            // followed by CRLF.
            ch += CH_OFFSET;
            pan += PAN_OFFSET;
            Connect();
            try
            {
                Write(SET_COMMAND + "," + ch.ToString() + "," + pan.ToString() + "," + rhythm1.ToString() + "," + rhythm2.ToString() + CRLF_COMMAND);
                System.Threading.Thread.Sleep(500);
                // REBOOT is sent only after the SET reply is ACK; result is already true at that
                // point, so the REBOOT reply does not change the outcome.
                if (Read() == "ACK\r\n")
                {
                    result = true;
                    Write(REBOOT_COMMAND + CRLF_COMMAND);
                    System.Threading.Thread.Sleep(200);
                    if (Read() == "ACK\r\n")
                    {
                        result = true;
                    }
                }
            }
            finally
            {
                Close();
            }

            if (!result) throw new Exception("ack");
        }
        /// <summary>
        /// 受信機情報取得
        /// </summary>
        public string[] GetSetting()
        {
            if (!Connect())
            {
                throw new Exception("ack");
            }
            try
            {
                Write(GET_COMMAND + CRLF_COMMAND);
                System.Threading.Thread.Sleep(500);
                // Splitting on space, comma and CR leaves the LF as the last element, so "a,b\r\n"
                // becomes "a", "b" and "\n"; unlike SlaveSetup, the first field is not checked.
                string[] data = Read().Split(new char[] { ' ', ',', '\r' });

                return data;
            }
            finally
            {
                Close();
            }
        }
    }

    class SlaveSetup : SerialSetting
    {
        const string SET_COMMAND = "SET";
        const string GET_COMMAND = "GET";
        const string HIT_COMMAND = "HIT,1";
        const string CRLF_COMMAND = "\r\n";

        public void SetSetting(int ch, int pan, int id)
        {
            bool result = false;
            System.Console.WriteLine(id);
            if (ch < SerialSetting.CH_MIN || ch > SerialSetting.CH_MAX)
            {
                throw new Exception("ch");
            }
            if (pan < SerialSetting.PAN_MIN || pan > SerialSetting.PAN_MAX)
            {
                throw new Exception("pan");
            }
            if (id < SerialSetting.ID_MIN || id > SerialSetting.ID_MAX)
            {
                throw new Exception("id");
            }
            // For example ch 16, pan 1 and id 3 produce the line SET,26,0,3 followed by CRLF.
            ch += SerialSetting.CH_OFFSET;
            pan += SerialSetting.PAN_OFFSET;
            Connect();
            try
            {
                Write(SET_COMMAND + "," + ch.ToString() + "," + pan.ToString() + "," + id.ToString() + CRLF_COMMAND);
                Thread.Sleep(200);
                if (Read() == "ACK\r\n")
                {
                    result = true;
                }
            }
            finally
            {
                Close();
            }

            if (!result) throw new Exception("ack");
        }
        /// <summary>
        /// 子機情報取得
        /// </summary>
        public string[] GetSetting()
        {
            bool result = false;
            string[] data;

            if (!Connect()) throw new Exception("connect");
            try
            {
                Write(GET_COMMAND + CRLF_COMMAND);
                Thread.Sleep(500);
                data = Read().Split(new char[] { ' ', ',', '\r' });
                // Split always returns at least one element, so an empty reply gives one empty
                // string and fails this check with "ack".
                if (data[0] == GET_COMMAND)
                {
                    result = true;
                }
            }
            finally
            {
                Close();
            }

            if (!result)
            {
                throw new Exception("ack");
            }
            return data;
        }

        /// <summary>
        /// Sends HIT,1 and succeeds only on an exact ACK reply within 200 ms.
        /// </summary>
        public void HitTest()
        {
            bool result = false;
            if (!Connect()) throw new Exception("connect");
            try
            {
                Write(HIT_COMMAND + CRLF_COMMAND);
                Thread.Sleep(200);
                if (Read() == "ACK\r\n")
                {
                    result = true;
                }
            }
            finally
            {
                Close();
            }

            if (!result) throw new Exception("ack");
        }
    }
}
