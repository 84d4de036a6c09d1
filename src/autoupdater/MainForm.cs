/*
 * Provides a Windows Forms updater window. When created, it closes other copies of itself and any
 * process whose name contains a keyword, and on Load it asks the user whether to update. After the
 * user confirms, a background thread downloads each UpdateFileList entry through HttpDownLoad into
 * a pack folder under the working directory, retrying each file. Once every file has arrived, the
 * thread copies them over the working directory. The pack folder is deleted before and after the
 * run, and the program named by upfilename is then started. The worker thread reaches the labels
 * and the bar only through Control.Invoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using DownLoadHttp;

namespace autoupdater
{
    public class mianform : Form
    {
        /// <summary>
        /// 下载文件类
        /// </summary>
        public HttpDownLoad httpdown;
        /// <summary>
        /// XML类
        /// </summary>
        public xmlclass.XMLoperationClass XmlOperation;
        /// <summary>
        /// 文件列表
        /// </summary>
        public List<NodeInfo> ServerFileList;
        /// <summary>
        /// 文件列表
        /// </summary>
        public List<NodeInfo> FileList;
        /// <summary>
        /// 升级文件列表
        /// </summary>
        public List<NodeInfo> UpdateFileList;
        /// <summary>
        /// 升级文件
        /// </summary>
        private string upfilename;

        /// <summary>
        /// Describes one file to fetch. path is joined with filename both in the download URL and
        /// in the local pack and target folders.
        /// </summary>
        public class NodeInfo
        {
            private string name;

            public string filename
            {
                get { return name; }
                set { name = value; }
            }
            private int ver;

            public int version
            {
                get { return ver; }
                set { ver = value; }
            }
            private string strpath;

            public string path
            {
                get { return strpath; }
                set { strpath = value; }
            }
            private long size;

            public long fsize
            {
                get { return size; }
                set { size = value; }
            }


        }

        /// <summary>
        /// Base address that every file URL starts with. CheckUpdateFile replaces it when the
        /// update.ini marker file exists.
        /// </summary>
        public string upurl = "http://url/update/";
        /// <summary>
        /// 升级版本
        /// </summary>
        public string upversion = "over";

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;
        private System.Windows.Forms.Label lbminfo;
        private System.Windows.Forms.ProgressBar upgpro;
        private System.Windows.Forms.Label lbsmallinfo;

        public mianform()
        {
            InitializeComponent();
            // Runs before the form is shown, so competing processes are closed before any download
            // starts.
            CloseProgram();
        }

        /// <summary>
        /// 关闭其他程序
        /// </summary>
        /// <param name="keyword">进程名包含的文字</param>
        /// <returns>是否关闭了程序</returns>
        private bool CloseProgram(string keyword = "MT45API")
        {
            bool isclose = false;
            string name = "over";

            Process currentpro = Process.GetCurrentProcess();
            string pname = currentpro.ProcessName;

            Process[] aps = Process.GetProcesses();
            foreach (Process ap in aps)
            {
                name = ap.ProcessName;

                // && binds tighter than ||, so this matches either another instance of the current
                // process (same name, different Id) or any process whose name contains keyword,
                // such as the default MT45API.
                if (name == pname && currentpro.Id != ap.Id || name.Contains(keyword))
                {
                #region "关闭应用程序"
                    // CloseMainWindow only requests a close and returns false when the process has
                    // no main window; such processes are killed outright. isclose reports whether
                    // anything matched.
                    if (!ap.CloseMainWindow())
                    {
                        ap.Kill();
                    }
                    isclose = true;
                #endregion
                }
            }
            return isclose;
        }

        /// <summary>
        /// 进度条
        /// </summary>
        private void SetProgress(int val, string info)
        {
            // Called from the download thread through OnProgress. Invoke runs the update on the UI
            // thread and waits for it. The bar keeps its default 0–100 range, which matches the
            // percent the downloader reports.
            upgpro.Invoke(new Action(() =>
            {
                upgpro.Value = val;
                lbsmallinfo.Text = info;
            }));
        }

        /// <summary>
        /// 写日志文件
        /// </summary>
        private void WriteErrorLog(string info)
        {
            // Writes into version.xml in the working directory, setting the text attribute of the
            // root's log element to a timestamped message. If the file or that element is missing,
            // SetAttribute returns false and nothing is logged.
            xmlclass.XMLoperationClass xoc = new xmlclass.XMLoperationClass("version.xml");

            xoc.SetAttribute("log", "log", "text", DateTime.Now.ToString() + "  " + this.upfilename + "更新失败: " + info);
        }

        /// <summary>
        /// 窗体加载事件
        /// </summary>
        private void mianform_Load(object sender,  EventArgs e)
        {
            // This one name is used three ways: the file fetched from the server, the file copied
            // into the working directory, and the program ExitProgram starts.
            this.upfilename = "1.0.0";

            this.httpdown = new HttpDownLoad();
            this.httpdown.OnProgress = new HttpDownLoad.OnProcess(SetProgress);

            //清空更新目录
            if(Directory.Exists(Environment.CurrentDirectory + @"/pack"))
            {
                // Removes files left by an earlier run, so stale files are not copied over the
                // working directory.
                TrashDir(new DirectoryInfo(Environment.CurrentDirectory + @"/pack"));
            }

            CheckUpdateFile();
        }

        /// <summary>
        /// 获取网页内容
        /// </summary>
        /// <param name="url">目标网址</param>
        public static string Get(string url)
        {
            //修改SecurityProtocol为Tls1.2
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Returns the whole response body as text. The finally block closes the stream even if
            // reading throws; a failed GetResponse throws to the caller.
            System.Net.HttpWebRequest req = (HttpWebRequest)System.Net.WebRequest.Create(url);
            System.Net.HttpWebResponse res = (HttpWebResponse)req.GetResponse();
            System.IO.Stream resStream = res.GetResponseStream();
            try
            {
                StreamReader sr = new StreamReader(resStream);
                return sr.ReadToEnd();
            }
            finally
            {
                resStream.Close();
            }

        }

        /// <summary>
        /// 检查升级包
        /// </summary>
        private void CheckUpdateFile()
        {
            // Only the file's existence is checked; its contents are not read.
            if (File.Exists("./appset/update.ini"))
            {
                this.upurl = "http://update/";
            }

            // The prompt is shown on every start. Choosing No closes the form without starting the
            // program.
            DialogResult dr = MessageBox.Show("检测到有新的升级包，确定升级吗[法人体系识别系统]", "自动升级", MessageBoxButtons.YesNo);
            if (dr == DialogResult.No)
            {
                ExitProgram(false);
                return;
            }

            UpdateFileList = new List<NodeInfo>();

            // A single fixed entry. Path / puts the file at the root of both the pack folder and
            // the working directory.
            NodeInfo ulist = new NodeInfo();
            ulist.filename = this.upfilename;
            ulist.version = 1;
            ulist.fsize = 1228800;
            ulist.path = @"/";

            UpdateFileList.Add(ulist);

            //启动升级线程
            System.Threading.Thread autolink = new System.Threading.Thread(new ThreadStart(DownLoadList));
            // A background thread does not keep the process alive once the UI thread ends.
            autolink.IsBackground = true;
            autolink.Start();
        }

        /// <summary>
        /// 下载文件列表
        /// </summary>
        private void DownLoadList()
        {
            NodeInfo li = null;

            int downnum = 0;
            int ret = 0;
            if (UpdateFileList != null && UpdateFileList.Count > 0)
            {
                for (int i = 0; i < UpdateFileList.Count; i++)
                {
                    //文件组合
                    li = UpdateFileList[i];
                    // Backslashes become slashes for the URL. For example, path sub\lib\ with file
                    // a.dll gives the base address followed by sub/lib/a.dll.
                    string url = this.upurl + li.path.Replace('\\', '/') + li.filename;

                    //连接下载
                    httpdown.isCover = true;
                    // Allows up to five attempts per file, with a two-second pause after each
                    // failure. Because isCover is true, each attempt deletes the partial file and
                    // starts from byte zero rather than resuming.
                    ret = 0; //重试次数
                    while (ret < 5)
                    {
                        httpdown.httpDownFile(url, Environment.CurrentDirectory + @"/pack" + li.path + @"/" + li.filename);
                        if (httpdown.downOK)  //若下载成功
                        {
                            downnum++;
                            break;
                        }

                        //若不成功重试
                        ret ++;
                        Thread.Sleep(2000);
                    }

                    //显示进度
                    lbminfo.Invoke(new Action(() =>
                    {
                        // downnum counts only successful files, so a failed single file shows 0/1
                        // with its name.
                        lbminfo.Text = "正在强制更新 " + downnum.ToString() + "/" + UpdateFileList.Count.ToString() + "  " + li.filename;

                    }));
                }

                //若升级失败
                if (downnum < UpdateFileList.Count)
                {
                    // On any failure nothing is copied, but the pack folder is still cleaned and
                    // the program is still started below.
                    lbsmallinfo.Invoke(new Action (()=>{

                        this.lbsmallinfo.Text = "更新失败，请联系管理员更新";
                        this.lbsmallinfo.ForeColor = Color.Red;
                    }));
                }

                //若成新文件
                if (downnum == UpdateFileList.Count)
                {
                    // Copying happens only after every file downloaded, so the working directory
                    // never receives a partial set.
                    ShowInfo("[小更新完成-正在备份文件]");

                    //备份文件
                    for (int i = 0; i < UpdateFileList.Count; i++)
                    {
                        li = UpdateFileList[i];
                        // Normalised here, so the source and target paths use the same separator.
                        li.path = li.path.Replace('\\', '/');

                        string infile = Environment.CurrentDirectory + @"/pack" + li.path + @"/" + li.filename;
                        string outpath = Environment.CurrentDirectory + @"/" + li.path;
                        if (!Directory.Exists(outpath))
                        {
                            Directory.CreateDirectory(outpath);
                        }

                        //目标文件
                        outpath += @"/" + li.filename;

                        try
                        {
                            ShowInfo("[小更新]-" + li.filename);

                            // Overwrites any existing file. An IOException, for example from a
                            // file still in use, is logged and the loop moves on to the next file.
                            File.Copy(infile, outpath, true);
                        }
                        catch(IOException ex)
                        {
                            WriteErrorLog(ex.Message);
                        }
                    }
                }
            }

            //清空更新目录
            if (Directory.Exists(Environment.CurrentDirectory + @"/pack"))
            {
                TrashDir(new DirectoryInfo(Environment.CurrentDirectory + @"/pack"));
            }

            //拉起主程序 
            ExitProgram();

            //退出
            Application.Exit();
        }

        /// <summary>
        /// 显示信息
        /// </summary>
        private void ShowInfo(String info)
        {
            this.lbminfo.Invoke(new Action(()=>{

                this.lbminfo.Text = info;

            }));
        }

        /// <summary>
        /// 删除文件夹
        /// </summary>
        /// <param name="srcPath">文件路径</param>
        private void TrashDir(DirectoryInfo srcPath)
        {
            // Works depth-first, removing subfolders and then this folder's files, because
            // DirectoryInfo.Delete() without the recursive flag throws on a non-empty folder.
            DirectoryInfo[] dirs = srcPath.GetDirectories();
            if (dirs.Length != 0)
            {
                foreach (DirectoryInfo dir in dirs)
                {
                    TrashDir(dir);
                }
            }

            FileInfo[] files = srcPath.GetFiles();
            foreach (FileInfo file in files)
            {
                file.Delete();
            }

            srcPath.Delete();
        }

        /// <summary>
        /// 退出程序
        /// </summary>
        /// <param name="isload">是否启动主程序</param>
        private void ExitProgram(bool isload = true)
        {
            try
            {
                // isload is false only when the user declined the update.
                if (isload)
                {
                    //启动主程序
                    System.Diagnostics.Process.Start(System.Environment.CurrentDirectory + "/" + this.upfilename);
                }

                this.Close();
            }
            catch (Exception ex)
            {
                // A failure to start the program, for example because the file is missing, goes to
                // the log instead of a dialog.
                WriteErrorLog(ex.Message);
            }
        }

        /// <summary>
        /// 程序关闭
        /// </summary>
        private void mianform_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Makes the download loop leave at its next check. The short sleep gives the worker
            // thread time to notice.
            this.httpdown.stopDown = true;
            Thread.Sleep(200);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: two labels and a progress bar in a fixed-size, centred window, with the
        /// Load and FormClosed handlers attached.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(mianform));
            this.lbminfo = new System.Windows.Forms.Label();
            this.upgpro = new System.Windows.Forms.ProgressBar();
            this.lbsmallinfo = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lbminfo
            // 
            this.lbminfo.AutoSize = true;
            this.lbminfo.Location = new System.Drawing.Point(32, 27);
            this.lbminfo.Name = "lbminfo";
            this.lbminfo.Size = new System.Drawing.Size(0, 17);
            this.lbminfo.TabIndex = 0;
            // 
            // upgpro
            // 
            this.upgpro.Location = new System.Drawing.Point(35, 64);
            this.upgpro.Name = "upgpro";
            this.upgpro.Size = new System.Drawing.Size(429, 23);
            this.upgpro.TabIndex = 1;
            // 
            // lbsmallinfo
            // 
            this.lbsmallinfo.AutoSize = true;
            this.lbsmallinfo.Location = new System.Drawing.Point(32, 111);
            this.lbsmallinfo.Name = "lbsmallinfo";
            this.lbsmallinfo.Size = new System.Drawing.Size(0, 17);
            this.lbsmallinfo.TabIndex = 2;
            // 
            // mianform
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(484, 173);
            this.Controls.Add(this.lbsmallinfo);
            this.Controls.Add(this.upgpro);
            this.Controls.Add(this.lbminfo);
            this.Font = new System.Drawing.Font("楷体", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "mianform";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "自动更新";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.mianform_FormClosed);
            this.Load += new System.EventHandler(this.mianform_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
