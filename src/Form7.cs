/*
 * Lets the user pick a .bin update file, then scans every serial port for a device that answers
 * the CONNECT command with ACK, and either reports that device's version reply or updates its
 * firmware. Before an update, the VER reply must match the selected file name; the open port is
 * then handed to sbl and LoadImage starts two tasks. One task reads the file and runs the
 * bootloader command sequence. The other copies sbl.progress onto the bar and acts as a stall
 * watchdog. isProcess makes both button handlers do nothing while an update runs, and isLoadStart
 * refuses form closing during the write; StartBootLoader and StopBootLoader apply these states on
 * the UI thread, and StopBootLoader also closes the port.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO.Ports;
using System.IO;

namespace SerialBootLoader
{
    public partial class Form7 : Form
    {
        /// <summary>
        /// Single instance shared by the click handlers and both tasks; LoadButton_Click gives it
        /// the open port through SetSerialPort before LoadImage runs.
        /// </summary>
        private SerialBootLoader sbl = new SerialBootLoader();
        /// <summary>
        /// Set by StartBootLoader and cleared by StopBootLoader or right after SendEnableCMD
        /// returns; while true both button handlers ignore clicks and the progress loop keeps
        /// running.
        /// </summary>
        private bool isProcess;
        /// <summary>
        /// True from the user's OK in the confirmation box until SendEnableCMD returns or
        /// StopBootLoader runs; while true the watchdog counts stalls and Form7_FormClosing cancels
        /// closing.
        /// </summary>
        private bool isLoadStart;
        /// <summary>
        /// File name without its directory, set by OpenFile_Click; LoadButton_Click matches it
        /// against PARENT_FILENAME and CHILD_FILENAME.
        /// </summary>
        private string FileName;
        /// <summary>
        /// Seconds the displayed progress may stay unchanged during the write before the watchdog
        /// gives up.
        /// </summary>
        private const int TIME_OUT = 10;
        private static Task sendProcessTask;
        private static Task progressBarTask;
        private TaskFactory taskFactory = new TaskFactory();
        /// <summary>
        /// Each token is checked once, at the start of its task body.
        /// </summary>
        private CancellationTokenSource sendProcessToken = new CancellationTokenSource();
        private CancellationTokenSource progressBarToken = new CancellationTokenSource();
        /// <summary>
        /// Replaced by a new SerialPort for every port tried in a scan; the port that passes the
        /// checks stays open and is shared with sbl until StopBootLoader closes it.
        /// </summary>
        protected SerialPort serialPort = new SerialPort();

        /// <summary>
        /// Milliseconds waited after sending VER before reading whatever reply has arrived.
        /// </summary>
        const int RECV_WAIT = 300;
        /// <summary>
        /// Substrings of the VER reply that identify the two kinds of device.
        /// </summary>
        const string PARENT_VER = "RENTARA APL CO";
        const string CHILD_VER = "RENTARA APL RT";
        /// <summary>
        /// Substrings the selected file name must contain to be accepted for the device kind found.
        /// </summary>
        const string PARENT_FILENAME = "KH_CO_Ver";
        const string CHILD_FILENAME = "KH_RT_Ver";

        const string CONNECT_COMMAND = "CONNECT";   // 接続コマンド
        const string MVER_COMMAND = "MVER";         // モジュールバージョンコマンド
        const string VER_COMMAND = "VER";           // バージョンコマンド
        const string ACK_RESPONSE = "ACK";          // ACKレスポンス
        const string CRLF_COMMAND = "\r\n";         // 改行コマンド
        const int RETRY_MAX = 3;                    // コマンド送信時リトライ回数

        public Form7()
        {
            InitializeComponent();
            // LoadButton stays disabled until OpenFile_Click accepts a file, so FileName is set
            // before LoadButton_Click can use it.
            LoadButton.Enabled = false;
        }
        private void StartBootLoader()
        {
            // Invoke blocks until the UI thread has run the delegate, so isProcess is already true
            // when LoadImage starts its tasks and the progress loop does not exit at once.
            this.Invoke(
                (MethodInvoker)delegate
                {
                    isProcess = true;
                    this.OpenFile.Enabled = false;
                    this.LoadButton.Enabled = false;
                    this.buttonVersion.Enabled = false;
                    progressBar.Value = 0;
                });
        }
        private void StopBootLoader()
        {
            // Called from the worker tasks, so the changes go through Invoke; re-enabling
            // LoadButton is safe here because FileName was already set by an earlier file choice.
            this.Invoke(
                (MethodInvoker)delegate
                {
                    isLoadStart = false;
                    isProcess = false;
                    this.OpenFile.Enabled = true;
                    this.LoadButton.Enabled = true;
                    this.buttonVersion.Enabled = true;
                    progressBar.Value = 0;
                    serialPort.Close();
                });
        }

        /// <summary>
        /// sendProcessTask runs the update sequence and progressBarTask polls sbl.progress onto the
        /// bar. Both share sbl and the isProcess and isLoadStart flags without locking.
        /// </summary>
        private void LoadImage()
        {
            // LoadImage is called from the click handler on the UI thread, where Invoke runs the
            // delegate directly.
            StartBootLoader();

            //非同期に実行する
            sendProcessTask = taskFactory.StartNew(() =>
            {
                try
                {
                    //キャンセルされていたら、ここで例外が発生
                    sendProcessToken.Token.ThrowIfCancellationRequested();
                    
                    // The whole image is read into memory; a missing or locked file throws into
                    // the catch below, which restores the buttons and closes the port because
                    // isLoadStart is still false.
                    FileStream fs = new FileStream(FilePath.Text, FileMode.Open, FileAccess.Read);
                    byte[] data = new byte[fs.Length];
                    fs.Read(data, 0, data.Length);
                    fs.Close();
                    sbl.AppendLog("INFO:ReadUpdateFile -> " + FilePath.Text + "\r\n");

                    string message = "ファームウェアのアップデートを開始します。\r\n" +
                        "アップデート中は機器のUSBを抜かずにお待ちください。\r\n";
                    sbl.AppendLog("INFO:" + message);
                    this.Invoke(
                        (MethodInvoker) delegate
                        {
                            progressBar.Value = progressBar.Minimum;
                        });
                    
                    // The dialog is shown from the worker thread; choosing Cancel restores the
                    // form before anything is sent to the device.
                    if (MessageBox.Show(message,"ファームウェアアップデート",
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk) != DialogResult.OK)
                    {
                        StopBootLoader();
                        return;
                    }
                    // From here the watchdog in progressBarTask is armed and the form refuses to
                    // close.
                    isLoadStart = true;
                    // The steps run in this order, each blocking: the LOAD text command, the raw
                    // bootloader byte, then framed reboot, handshake, block-by-block write with
                    // read-back and enable; each framed step retries in SendData until it gets a
                    // 6-byte reply or isCancel is set.
                    sbl.SendLoadCMD();
                    sbl.SendBootLoaderCMD();
                    sbl.SendRebootCMD();
                    sbl.SendHandShakeCMD();
                    sbl.SendWriteCMD(data);
                    sbl.SendEnableCMD();

                    // Clearing isProcess ends the progress loop and lets the form close again.
                    isLoadStart = false;
                    isProcess = false;
                    // isCancel is set only by the watchdog in the shown code, which has already
                    // shown its message and called StopBootLoader.
                    if (sbl.isCancel)
                        return;
                    
                    // Gives the device three seconds before it is queried with VER again; cancel
                    // is checked once more after the wait.
                    Thread.Sleep(3000);

                    if (sbl.isCancel == true)
                        return;

                    
                    // The first Read discards buffered input so that the Read 100 ms after VER
                    // returns only the version reply shown to the user.
                    sbl.Read();  // 読み捨て＆ポートが表示されていることをチェックする
                    sbl.Write(VER_COMMAND + CRLF_COMMAND);
                    Thread.Sleep(100);
                    message = "ファームウェアのアップデートが完了しました\r\n" +
                        "Version : " + sbl.Read() + "\r\n";
                    sbl.AppendLog("INFO:" + message);

                    // 進捗バー最大に
                    this.Invoke(
                        (MethodInvoker)delegate
                        {
                            progressBar.Value = progressBar.Maximum;
                        });

                    MessageBox.Show(message, "ファームウェアアップデート",
                        MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    // Re-enables the buttons and closes the port now that the version has been
                    // read.
                    StopBootLoader();
                    return;
                }
                catch (Exception)
                {
                    // While the watchdog is not armed, nothing else gives the buttons and the
                    // port back.
                    if (!isLoadStart) StopBootLoader();
                }

            }, sendProcessToken.Token);


            // Started right after the send task; both run at the same time and share sbl.progress
            // and the two flags.
            progressBarTask = taskFactory.StartNew(() =>
            {
                try
                {
                    //キャンセルされていたら、ここで例外が発生
                    progressBarToken.Token.ThrowIfCancellationRequested();
                    // Captured by the delegate below and updated only on the UI thread, once per
                    // loop iteration.
                    int oldProgressValue = 0;
                    DateTime oldtime = DateTime.Now;
                    // progressBar.Maximum is the ProgressBar default of 100, and sbl.progress
                    // stays below it (for 1000 bytes the last value is 999/1000×100 = 99.9), so
                    // the loop normally ends when isProcess is cleared.
                    while (isProcess && (sbl.progress < progressBar.Maximum))
                    {

                        // Throwing ends the loop through the empty catch below.
                        if (sbl.isCancel)
                            throw new Exception();

                        this.Invoke(
                            (MethodInvoker)delegate
                            {
                                // The cast truncates, so 42.7 percent shows as 42.
                                this.progressBar.Value = (int)sbl.progress;
                                if (isLoadStart)
                                {
                                    // プログレスバーを見ていて、10秒何も変わらなかったら、故障
                                    if (oldProgressValue == progressBar.Value)
                                    {
                                        // Only a value unchanged since the last iteration counts;
                                        // for example, if the bar stays at 37 and more than 10
                                        // seconds pass since it last moved, the write is
                                        // abandoned.
                                        if ((DateTime.Now - oldtime).TotalSeconds > TIME_OUT)
                                        {
                                            // Setting isCancel makes the retry loops in SendData
                                            // and ReadData stop and SendWriteCMD throw at its next
                                            // byte.
                                            sbl.isCancel = true;
                                            string message = "USB通信に失敗しました" + "\r\n";
                                            sbl.AppendLog("INFO:" + message);
                                            MessageBox.Show(message, "ファームウェアアップデート",
                                                MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                            // StopBootLoader runs here on the UI thread, so its
                                            // Invoke runs directly; it clears isProcess, which
                                            // ends the outer loop.
                                            StopBootLoader();
                                        }
                                    }
                                    else
                                    {
                                        oldtime = DateTime.Now;
                                    }
                                }
                                else
                                {
                                    // The stall timer restarts whenever the watchdog is not armed,
                                    // so the confirmation dialog and the LOAD wait never count
                                    // toward the timeout.
                                    oldtime = DateTime.Now;
                                }
                                oldProgressValue = progressBar.Value;
                            });
                        // Each iteration is already paced by the blocking Invoke; the 1 ms sleep
                        // only yields the thread.
                        Thread.Sleep(1);

                    }
                }
                catch (Exception)
                {

                }
                return;
            }, progressBarToken.Token);
        }

        //アップデート実行ボタンクリック
        private void LoadButton_Click(object sender, EventArgs e)
        {
            // handshakedata keeps the reply from the last port tried; after the loop it decides
            // whether the no-device message is shown.
            string recvdata = "";
            string handshakedata = "";

            // Clicks are ignored while an update is running.
            if (!isProcess)
            {

                // USB-シリアル接続から更新モードにする
                string[] ports = SerialPort.GetPortNames();
                foreach (string port in ports)
                {
                    try
                    {
                        // Each candidate port is opened at 115200 baud, 8 data bits, no parity,
                        // one stop bit; the 100 ms timeouts apply to all later reads and writes on
                        // it.
                        serialPort = new SerialPort(port, 115200, Parity.None, 8, StopBits.One);
                        serialPort.Open();
                        serialPort.WriteTimeout = 100;
                        serialPort.ReadTimeout = 100;

                        // CONNECTコマンド送信でACKが帰ってくる場合は受信機or子機のレシーバ基板に接続している
                        serialPort.Write(CONNECT_COMMAND + CRLF_COMMAND);
                        Thread.Sleep(200);
                        // The reply is read 200 ms after CONNECT and only has to contain ACK, so
                        // extra text around it is accepted.
                        handshakedata = serialPort.ReadExisting();
                        if (handshakedata.Contains(ACK_RESPONSE))
                        {
                            // VERコマンド送信でバージョン情報を引き取る（親機 or 子機のバージョンであること・ファイル名と合致してることを確認する）
                            int i;
                            // A reply naming neither device kind is retried; a device kind that
                            // does not match the file name closes the port and ends the handler; a
                            // match breaks out with i below RETRY_MAX.
                            for(i=0; i < RETRY_MAX; i++)
                            {
                                serialPort.Write(VER_COMMAND + CRLF_COMMAND);
                                Thread.Sleep(RECV_WAIT);
                                recvdata = serialPort.ReadExisting();
                                System.Console.Write(recvdata);

                                // The parent check comes first, so a reply containing both
                                // identifiers is treated as the parent device.
                                if (recvdata.Contains(PARENT_VER))
                                {
                                    if(FileName.Contains(PARENT_FILENAME))
                                    {
                                        break;
                                    }                                    
                                    serialPort.Close();
                                    MessageBox.Show("親機が接続されています。" + "\n" +
                                                    "親機のアップデートファイル(KH_CO_VerXXX.bin)を指定してください。", "ファームウェアアップデート",
                                                    MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                    return;
                                }

                                if (recvdata.Contains(CHILD_VER))
                                {
                                    if (FileName.Contains(CHILD_FILENAME))
                                    {
                                        break;
                                    }
                                    serialPort.Close();
                                    MessageBox.Show("子機が接続されています。" + "\n" +
                                                    "子機のアップデートファイル(KH_RT_VerXXX.bin)を指定してください。", "ファームウェアアップデート",
                                                    MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                    return;
                                }
                            }
                            // i reaches RETRY_MAX only when all tries returned neither identifier.
                            if(RETRY_MAX == i)
                            {
                                serialPort.Close();
                                MessageBox.Show("接続機器の情報が正しく読めませんでした。" + "\n" +
                                                "再接続して実行してください。", "ファームウェアアップデート",
                                                MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                return;
                            }

                            // 一致したら更新モードに入る
                            sbl.SetSerialPort(serialPort);
                            sbl.isCancel = false;
                            sbl.progress = 0;
                            
                            // LoadImage returns as soon as the tasks are started, so the handler
                            // ends with the port still open for the update.
                            LoadImage();
                            return;
                        }
                    }
                    catch
                    {
                        // Any failure while opening or talking to this port moves the scan on to
                        // the next port.
                        ;
                    }
                    // Closes ports that threw or answered without ACK before the next one is
                    // tried.
                    serialPort.Close();
                }

                // 機器を発見できなかった場合、エラー
                if (!(handshakedata.Contains(ACK_RESPONSE)))
                {
                    MessageBox.Show("USB通信に失敗しました", "ファームウェアアップデート",
                        MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }

            }
        }

        //参照ボタンクリック
        private void OpenFile_Click(object sender, EventArgs e)
        {
            // Only existing .bin files can be chosen.
            OpenFileDialog ofd = new OpenFileDialog();

            ofd.FileName = "";
            ofd.Filter = "Update File(*.bin)|*.bin";
            ofd.FilterIndex = 1;
            ofd.RestoreDirectory = true;
            ofd.CheckFileExists = true;
            ofd.CheckPathExists = true;

            if (ofd.ShowDialog() == DialogResult.OK)
            {
                // The bare file name is used for the device-kind match; the full path in FilePath
                // is what LoadImage opens.
                FileName = ofd.SafeFileName;
                FilePath.Text = ofd.FileName;
                sbl.AppendLog("INFO:SelectUpdateFile -> " + FilePath.Text + "\r\n");
                LoadButton.Enabled = true;
            }
        }

        private void Form7_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing is refused only while the write sequence is in progress.
            e.Cancel = isLoadStart;
        }

        /// <summary>
        /// Runs the same port scan as LoadButton_Click but only reports the VER reply of the first
        /// port that answers ACK.
        /// </summary>
        private void buttonVersion_Click(object sender, EventArgs e)
        {
            string recvdata = "";
            string handshakedata = "";

            if (!isProcess)
            {

                // USB-シリアル接続の機器を探す
                string[] ports = SerialPort.GetPortNames();
                foreach (string port in ports)
                {
                    try
                    {
                        serialPort = new SerialPort(port, 115200, Parity.None, 8, StopBits.One);
                        serialPort.Open();
                        serialPort.WriteTimeout = 100;
                        serialPort.ReadTimeout = 100;

                        // CONNECTコマンド送信でACKが帰ってくる場合は受信機or子機のレシーバ基板に接続している
                        serialPort.Write(CONNECT_COMMAND + CRLF_COMMAND);
                        Thread.Sleep(200);
                        handshakedata = serialPort.ReadExisting();
                        if (handshakedata.Contains(ACK_RESPONSE))
                        {
                            // VERコマンド送信でバージョン情報を引き取る
                            int i;
                            // Every path inside the loop returns, so a single VER reply decides
                            // which message is shown.
                            for(i=0;i<RETRY_MAX;i++)
                            {
                                serialPort.Write(VER_COMMAND + CRLF_COMMAND);
                                Thread.Sleep(RECV_WAIT);
                                recvdata = serialPort.ReadExisting();
                                // The port is closed right after the reply is read, before any
                                // message is shown.
                                serialPort.Close();

                                if (recvdata.Contains(PARENT_VER))
                                {
                                    MessageBox.Show("親機が接続されています。" + "\n" +
                                                    "バージョン情報：" + recvdata, "ファームウェアアップデート", 
                                                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                    return;
                                }

                                if (recvdata.Contains(CHILD_VER))
                                {
                                    MessageBox.Show("子機が接続されています。" + "\n" +
                                                    "バージョン情報：" + recvdata, "ファームウェアアップデート",
                                                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                    return;
                                }
                                // A reply with neither identifier is still shown to the user, as
                                // an unknown device.
                                MessageBox.Show("接続機器が不明です。" + "\n" +
                                                "バージョン情報：" + recvdata, "ファームウェアアップデート",
                                                MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                return;                                
                            }
                            if(RETRY_MAX == i)
                            {
                                serialPort.Close();
                                MessageBox.Show("接続機器の情報が正しく読めませんでした。" + "\n" +
                                                "再接続して実行してください。", "ファームウェアアップデート",
                                                MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                return;
                            }
                        }
                    }
                    catch
                    {
                        ;
                    }
                    serialPort.Close();
                }

                // 機器を発見できなかった場合、エラー
                if (!(handshakedata.Contains(ACK_RESPONSE)))
                {
                    MessageBox.Show("USB通信に失敗しました", "ファームウェアアップデート",
                        MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }

            }
        }
    }
}
