/*
 * Downloads one HTTP resource to a local file, can resume a partial download, and reports progress
 * through a callback. httpDownFile first asks getDownLength for the remote size. It then either
 * deletes the local file (isCover), stops early when the local file already has that size, or
 * reopens the file and requests only the missing byte range. The read loop writes blocks, advances
 * the lastLength counter and polls stopDown, which another thread may set to end it. downOK is the
 * success signal and is set true only when the bytes on disk reach the remote length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace DownLoadHttp
{
    /// <summary>
    /// Each call to httpDownFile resets stopDown and downOK and overwrites fileLength and
    /// lastLength on this instance.
    /// </summary>
    public class HttpDownLoad
    {
        /// <summary>
        /// 文件长度
        /// </summary>
        private long fileLength;

        /// <summary>
        /// prcent is bytes on disk divided by the remote length, scaled to 0–100. msg is a status
        /// line ready to show.
        /// </summary>
        public delegate void OnProcess(int prcent, string msg);

        /// <summary>
        /// 上次下载的文件长度
        /// </summary>
        private long lastLength;

        /// <summary>
        /// 是否停止下载
        /// </summary>
        public bool stopDown;

        /// <summary>
        /// When true, httpDownFile deletes any existing target file first, so the download restarts
        /// from byte zero instead of resuming.
        /// </summary>
        private bool cover;

        public bool isCover
        {
            get { return cover; }
            set { cover = value; }
        }

        private string name;

        public string filename
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// 判断下载是否成功
        /// </summary>
        private bool ok;

        public bool downOK
        {
            get { return ok; }
            set { ok = value; }
        }

        private OnProcess onpr;

        /// <summary>
        /// Optional: every call site checks for null before invoking it, so leaving it unset only
        /// silences progress.
        /// </summary>
        public OnProcess OnProgress
        {
            get { return onpr; }
            set { onpr = value; }
        }

        /// <summary>
        /// 类HttpDownLoad的默认构造函数
        /// </summary>
        public HttpDownLoad()
        {
            fileLength = 0;
            lastLength = 0;
            stopDown = false;
        }


        /// <summary>
        /// 对传入的Byte进行单位的换算并返回文本信息
        /// </summary>
        /// <param name="lengthValue">文当文件长度</param>
        private string getShowLength(ulong lengthValue)
        {
            // Uses decimal units (1000, not 1024). For example, 819200 falls in the KB branch and
            // becomes 819.2KB. The "#.##" format keeps at most two decimals and drops trailing
            // zeros, so 1500 gives 1.5KB.
            double length = lengthValue;
            if (length < 1000)  //小于1K
            {
                return length.ToString("#.##")+"B"; 
            }
            else if (length > 1000 && length < 1000000)		//获取KB结果
                return (length / 1000).ToString("#.##")+"KB";
            else if (length > 1000000 && length < 1000000000)	//获取MB结果
                return (length / 1000000).ToString("#.##")+"MB";
            else if (length > 1000000000 && length < 1000000000000)	//获取GB结果
                return (length / 1000000000).ToString("#.##")+"GB";
            else
                return "Error Size!";
        }

        /// <summary>
        /// 获取网络资源长度
        /// </summary>
        /// <param name="url">资源url</param>
        public long getDownLength(string url)
        {
            try
            {
                // Makes a full request only to read Content-Length. Any exception, such as a
                // network error or an error status, yields 0, and an unknown length comes back as
                // -1; httpDownFile stops on both.
                WebResponse response = WebRequest.Create(url).GetResponse();
                response.Close();
                return response.ContentLength;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// 获取资源文件名
        /// </summary>
        /// <param name="url">资源url</param>
        /// <returns>文件名</returns>
        public string getFileName(string url)
        {

            // "over" means no name has been found yet. It is also the value returned on any
            // exception, so callers compare against it.
            string filename = "over";
            try
            {
                WebResponse response = WebRequest.Create(url).GetResponse();

                foreach (string key in response.Headers.Keys)
                {
                    if (key == "Content-Disposition") //判断是否存在头为Content-Disposition的属性,如果存在那么文件名就在该key下面
                    {
                        // Takes everything after the first double quote and drops the last
                        // character. For example, attachment; filename="setup.zip" becomes
                        // setup.zip. This assumes the header value ends with the closing quote.
                        filename = response.Headers[key];
                        filename = filename.Substring(filename.IndexOf('"') + 1);
                        filename = filename.Substring(0, filename.Length - 1);
                        break;
                    }
                }

                // Falls back to the last URL path segment when the header is absent or the
                // extracted name has no dot. For example, .../files/app.exe gives app.exe.
                if (filename == "over" || filename.IndexOf('.') == -1)  //上面那段代码对得不到的用原来的方法获取 
                {
                    filename = url.Substring(url.LastIndexOf("/") + 1);
                }

                response.Close();
                return filename;
            }
            catch (Exception)
            {
                return "over";
            }
        }

        /// <summary>
        /// 下载指定url(统一资源定位符)的文件(注:如果filename文件存在则刚只会下载与该文件未下完部分的文件)
        /// </summary>
        /// <param name="url">资源url</param>
        /// <param name="fileName">保存的文件名</param>
        public void httpDownFile(string url, string fileName)
        {
            // Resetting stopDown here and downOK below keeps a stop request or success flag from
            // an earlier call from leaking into this one.
            stopDown = false;

            //已经下载的文件大小
            int prcent = 0;
            long HisIndex = 0;
            string dirPath = string.Empty;
            Stream fileStream = null;
            Stream responseStream = null;
            downOK = false;
            // Overwrites the process-wide protocol setting, so every later request in the process
            // offers only TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            //根据url获取要下载的文件的大小（总共的）
            fileLength = getDownLength(url);
            // Also stops when the size is unknown (-1) or the probe failed (0). downOK stays
            // false, so the caller sees a failure.
            if (fileLength <= 0)
                return;

            // Creating the folder up front lets the FileStream below open a path inside a folder
            // that did not exist yet.
            dirPath = Path.GetDirectoryName(fileName);
            if (!Directory.Exists(dirPath))
                Directory.CreateDirectory(dirPath);

            #region 断点续传核心代码

            //查看本地文件是否存在
            //是覆盖还是断点续传的基础是， 根据说下载的文件和本地文件的长度，如果相等则为下载完成。
            // 通过移动字节位置ReadPos设置为本地已经存在的文件的大小，接续上数据http就实现了断点续传

            if (isCover && File.Exists(fileName))
            {
                // Clears attributes such as read-only first, because File.Delete fails on a
                // read-only file.
                File.SetAttributes(fileName, FileAttributes.Normal);
                File.Delete(fileName);
            }

            if (File.Exists(fileName))
            {
                fileStream = File.OpenWrite(fileName);
                // Resume path: the local file length is the count of bytes already downloaded and
                // becomes the start of the next range.
                HisIndex = lastLength = fileStream.Length;
                // For example, 250 bytes on disk out of 1000 gives 25.
                prcent = (int)(((float)lastLength / (float)fileLength) * 100);
                // Equal lengths count as a finished download. Any other local length goes on to a
                // ranged request.
                if (lastLength == fileLength)
                {
                    //文件已经下载完毕
                    if (onpr != null)
                        onpr(prcent, "文件已下载！");
                    downOK = true;								//设置标记下载成功
                    fileStream.Close();
                    fileStream.Dispose();
                    return;
                }
                else
                {
                    // OpenWrite starts at position 0, so seeking HisIndex from the current
                    // position lands at the end of the existing bytes, where new data is appended.
                    fileStream.Seek(HisIndex, SeekOrigin.Current);//移动流的位置  
                }

                if (onpr != null)
                    onpr(prcent, "准备下载！");
            }
            else
            {
                //文件不存在
                lastLength = 0;
                try
                {
                    // FileMode.Create truncates any file with this name. An IOException here is
                    // reported through the callback and leaves fileStream null, which ends the
                    // call just below.
                    fileStream = new FileStream(fileName, FileMode.Create);
                    HisIndex = 0;
                    if (onpr != null)
                        onpr(prcent, "准备下载！");
                }
                catch (IOException ex)
                {
                    if (onpr != null)
                        onpr(prcent, "下载流失败:" + ex.Message);
                }

            }

            if (fileStream == null)
            {
                return;
            }

            try
            {
                // A second request fetches the data. When resuming, AddRange asks the server for
                // bytes from HisIndex to the end.
                HttpWebRequest httpReq = (HttpWebRequest)WebRequest.Create(url);

                // 5000 ms limit on obtaining the response.
                httpReq.Timeout = 5000;

                //移动位置
                if (HisIndex > 0)
                    httpReq.AddRange((int)HisIndex);

                //start a request
                responseStream = httpReq.GetResponse().GetResponseStream();

                // An 819200-byte buffer. Each Read may return fewer bytes than this, so
                // actReadSize, not the buffer size, drives the writes and counters.
                int bufferSize = 819200;	//每次下载的字节数
                byte[] buffer = new byte[bufferSize];
                int actReadSize = 0;		//实际读取的字节数

                //read the first block
                actReadSize = responseStream.Read(buffer, 0, buffer.Length);

                //write the block into the output

                int lastNoticeTime = Environment.TickCount;
                // lastReadSize counts bytes since the last progress notice and is shown as the
                // per-second speed. errCount counts zero-length reads and read failures.
                int lastReadSize = 0;
                int errCount = 0;


                // The first block is read before the loop, so each pass writes the previous block
                // and then reads the next one. The loop ends when the count reaches the remote
                // length, when stopDown is set, or after more than three read errors.
                while (lastLength < fileLength && !stopDown)
                {
                    lastLength += actReadSize; //计算下载大小
                    lastReadSize += actReadSize;

                    fileStream.Write(buffer, 0, actReadSize);
                    // Flushing each block keeps the file length on disk in step with the bytes
                    // counted, and a later resume reads that length.
                    fileStream.Flush();

                    try
                    {
                        //read next block 读取下一个块
                        actReadSize = responseStream.Read(buffer, 0, buffer.Length);
                        // A zero-byte read means the stream has ended. Counting it as an error
                        // ends the loop after four such reads.
                        if (actReadSize == 0)
                        {
                            errCount++;
                        }
                    }
                    catch (InvalidOperationException ex)
                    {
                        errCount++;
                        if (onpr != null)
                            onpr(prcent, ex.Message);
                    }


                    //显示加载信息
                    if (lastLength > 0)
                        prcent = (int)(((float)lastLength / (float)fileLength) * 100.0);

                    // Sends at most about one notice per second (TickCount is in milliseconds).
                    // The speed shown is the bytes gathered since the previous notice.
                    if (Environment.TickCount - lastNoticeTime >= 1000)
                    {
                        if (onpr != null)
                            onpr(prcent, "下载文件" + ",已完成" + prcent.ToString() + "%，" + "速度" + getShowLength((ulong)lastReadSize));

                        lastNoticeTime = Environment.TickCount;
                        lastReadSize = 0;
                    }
                    //退出
                    if (errCount > 3)
                        break;
                    // Processes pending window messages of the calling thread between blocks.
                    Application.DoEvents();
                }


                // Only an exact match with the remote length counts as success. A stopped or
                // aborted download leaves downOK false and keeps the partial file for a later
                // resume, unless isCover is set.
                if (lastLength == fileLength)
                {
                    //下载已完成
                    prcent = 100;
                    if (onpr != null)
                        onpr(prcent, "下载文件" + ",已完成" + prcent.ToString() + "%，" + "速度" + getShowLength((ulong)lastReadSize));
                    downOK = true;
                }

                fileStream.Close();
                fileStream.Dispose();
                responseStream.Close();
                responseStream.Dispose();
            }
            catch (Exception ex)
            {
                // Any other failure, in the request or a write, shows its message in a dialog and
                // closes whichever streams were opened. downOK stays false.
                MessageBox.Show(ex.Message);

                if (fileStream != null)
                {
                    fileStream.Close();
                    fileStream.Dispose();
                }
                if (responseStream != null)
                {
                    responseStream.Close();
                    responseStream.Dispose();
                }
            }
            #endregion
        }
    }
}
