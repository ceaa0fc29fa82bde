/*
 * Downloads an update, installs it into a target directory and then offers to launch a program
 * from there. When the form is shown, it reads the index URL, target directory and starter name
 * from the command line, creates a fresh local download folder and fetches the index file. The
 * index lists relative file names, and one shared WebClient downloads them one at a time: each
 * completion event starts the next file, using the index carried in the download's user state.
 * After the last file, it waits for the running starter process to exit, unzips or copies every
 * downloaded file into the target directory, and enables the run button.
 */
using ICSharpCode.SharpZipLib.Zip;

namespace ncalldn {
    /// <summary>
    /// Main Form of the ncalldn program responsible for downloading the latest
    /// version of the client with an accompanying file downloader using WebClient.
    /// </summary>
    public class DnMain : System.Windows.Forms.Form {
        /// <summary>
        /// URL of the index file, taken from the first command-line argument; its folder part
        /// becomes mDnUrlDir.
        /// </summary>
        private string mIndex;
        /// <summary>
        /// Local folder that holds this run's downloads, chosen by chkDownFolder so that concurrent
        /// runs use different folders.
        /// </summary>
        private string mDnFolder;
        private string mStarter;
        private string mTargetDir;
        private bool mCancel;

        private System.String mDnUrlDir = "";
        /// <summary>
        /// Relative file names accepted from the index, in index order; a download's position in
        /// this list is the index carried in its user state.
        /// </summary>
        private System.Collections.ArrayList mDnFiles =
          new System.Collections.ArrayList();
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ProgressBar PgTot;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.ProgressBar PgStep;
        private System.Windows.Forms.CheckBox chkDelDn;
        private System.Net.WebClient mWebCli = new System.Net.WebClient();

        public DnMain() {
            InitializeComponent();
        }

        /// <summary>
        /// Load runs before Shown, so both WebClient handlers are attached before DnMain_Shown
        /// starts the first download.
        /// </summary>
        private void DnMain_Load(object sender, System.EventArgs e) {
            ncalldn.Logger.init();
            mWebCli.DownloadFileCompleted +=
              new System.ComponentModel.AsyncCompletedEventHandler(
                  Completed);
            mWebCli.DownloadProgressChanged +=
              new System.Net.DownloadProgressChangedEventHandler(
                  ProgressChanged);
            ncalldn.Logger.w("cmd args " + System.Environment.CommandLine);
        }

        #region Callbacks

        /// <summary>
        /// Progress bar update trigger when DownloadProgressChanged event happends.
        /// PgStep(ProgressBar for each download file) is only updated.
        /// </summary>
        /// <param name="sender">Object that concern Event.</param>
        /// <param name="e">EventArgs for DownloadProgressChanged.</param>
        private void ProgressChanged(object sender,
          System.Net.DownloadProgressChangedEventArgs e) {
            // ProgressPercentage runs from 0 to 100, matching PgStep's default range, which is
            // never changed; PgStep therefore shows only the current file.
            PgStep.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Checks the status of WebClient completion.
        /// Following are checked and then the actions are called.
        /// 1. Whether the download has been canceled or not.
        ///  (Just return if canceled)
        /// 2. Whether there are any download error or not.
        ///  (Call onFail() method if error has occured)
        /// 3. Whether the current file being downloaded is the index file.
        ///  (If so, read each file names to be downloaded)
        /// 4. Downloads completed or not.
        ///  (If not, download the next file. Otherwise call onDone())
        /// </summary>
        /// <param name="sender">Object that concern Event.</param>
        /// <param name="e">EventArgs for DownloadFileComplete.</param>
        private void Completed(object sender,
          System.ComponentModel.AsyncCompletedEventArgs e) {
            // A cancelled download is ignored here, because btnCancel_Click already closes the
            // form.
            if (!e.Cancelled) {
                if (e.Error == null) {
                    DownInf userSt = (DownInf)e.UserState;
                    // The index download starts the file chain; every other completion counts one
                    // finished file and starts the next one, so only one download runs at a time.
                    if (userSt.mType == downType.index) {
                        parseIndex(userSt.mFile);
                    } else {
                        PgTot.Value += 1;
                        // Example with three files: finishing index 2 gives 3, which is not below
                        // the count of 3, so installation begins instead of another download.
                        if (userSt.mIdx + 1 < mDnFiles.Count) {
                            System.Uri urlSub =
                              new System.Uri(mDnUrlDir + "/" +
                              (string)mDnFiles[userSt.mIdx + 1]);
                            DownInf userStSub = new DownInf(
                              mDnFolder + "\\" +
                              (string)mDnFiles[userSt.mIdx + 1],
                              downType.file, userSt.mIdx + 1);
                            mWebCli.DownloadFileAsync(urlSub,
                              userStSub.mFile, userStSub);
                        } else {
                            onDone();
                        }
                    }
                } else {
                    onFail();
                }
            }
        }

        /// <summary>
        /// Builds mDnFiles from the index file and starts downloading entry 0; any exception while
        /// reading or starting is reported through onFail.
        /// </summary>
        private void parseIndex(string indexFile) {
            try {
                if ((new System.IO.FileInfo(indexFile).Exists)) {
                    string[] lines = System.IO.File.ReadAllLines(indexFile,
                    System.Text.Encoding.UTF8);
                    if (lines != null) {
                        foreach (string line in lines) {
                            string val = line != null ? line.Trim() : null;
                            // Blank lines are dropped, and any name that would resolve outside the
                            // download folder (for example one containing "..") is left out of the
                            // list entirely.
                            if (val != null && val.Length > 0 &&
                                isUnderDir(mDnFolder, mDnFolder + "\\" + val)) {
                                mDnFiles.Add(val);
                            }
                        }
                    }
                    if (mDnFiles.Count > 0) {
                        System.Uri url =
                          new System.Uri(mDnUrlDir + "/" +
                          (string)mDnFiles[0]);
                        DownInf userSt =
                          new DownInf(mDnFolder + "\\" + (string)mDnFiles[0],
                          downType.file, 0);
                        mWebCli.DownloadFileAsync(url, userSt.mFile, userSt);
                    } else {
                        // An index with no acceptable names goes straight to installation, which
                        // then has nothing to copy.
                        onDone();
                    }
                    PgTot.Maximum = mDnFiles.Count;
                }
            } catch (System.Exception) {
                onFail();
            }
        }

        #endregion

        #region Thread invoker

        private delegate void onFromWebThread();

        /// <summary>
        /// Invoke runs the action on the thread that owns the form's handle, so dialogs and
        /// controls are handled there whichever thread raised the completion.
        /// </summary>
        private void onDone() {
            this.Invoke(new onFromWebThread(doDone));
        }
        private void onFail() {
            this.Invoke(new onFromWebThread(doFail));
        }

        #endregion

        #region Callback actions

        /// <summary>
        /// Blocks until one process whose name equals the given name exits, so files in use by the
        /// running program are not overwritten; if none is running, it returns at once.
        /// </summary>
        private void waitProcessExit(string name) {
            System.Diagnostics.Process[] processes =
              System.Diagnostics.Process.GetProcesses();
            foreach (System.Diagnostics.Process proc in processes) {
                if (proc.ProcessName == name) {
                    proc.WaitForExit();
                    return;
                }
            }
        }

        private void doDone() {
            try {
                // The name is compared without extension, so a starter "client.exe" waits on
                // processes named "client".
                waitProcessExit(System.IO.Path.GetFileNameWithoutExtension(mStarter));
                copyToTarget();
                btnOk.Enabled = true;
            } catch(System.Exception e) {
                System.Console.WriteLine(e.StackTrace);
                doFail();
            }
        }

        /// <summary>
        /// Files missing from the download folder are skipped; files ending in ".zip" (in any
        /// letter case) are extracted into the target directory, and all others are copied there,
        /// overwriting existing files of the same name.
        /// </summary>
        private void copyToTarget() {
            for(int i=0;i<mDnFiles.Count;i++) {
                string srcFile = mDnFolder + @"\" + (string)mDnFiles[i];
                System.IO.FileInfo fi = new System.IO.FileInfo(srcFile);
                if(fi.Exists) {
                  if(System.IO.Path.GetExtension(srcFile).ToLower()==".zip") { 
                    unzip(srcFile, mTargetDir, false); 
                  } else { 
                    System.IO.File.Copy(srcFile,mTargetDir+@"\"+System.IO.Path.GetFileName(srcFile),true); 
                    ncalldn.Logger.w("updated. " + mTargetDir + @"\" + System.IO.Path.GetFileName(srcFile)); 
                  }
                }
            }
        }

        /// <summary>
        /// Extracts every entry of the archive under targetDir, keeping the entry's relative
        /// folders; exceptions are rethrown so doDone reports the failure.
        /// </summary>
        private void unzip(string f, string targetDir, bool delete) {
          try {
            using (ZipInputStream s = new ZipInputStream(System.IO.File.OpenRead(f))) {
              ZipEntry entry;
              while ((entry = s.GetNextEntry()) != null) {
                System.Console.WriteLine(entry.Name);
                // Entries whose path would resolve outside the target directory are skipped rather
                // than written.
                if (!isUnderDir(targetDir, targetDir + "\\" + entry.Name)) {
                  continue;
                }
                string directoryName = System.IO.Path.GetDirectoryName(entry.Name);
                string fileName      = System.IO.Path.GetFileName(entry.Name);
                // create directory
                if (directoryName.Length > 0) {
                  System.IO.Directory.CreateDirectory(targetDir + "\\" + directoryName);
                }
                // Directory entries have an empty file name, so for them only the folder is
                // created.
                if (fileName != string.Empty) {
                  using (System.IO.FileStream fsw = System.IO.File.Create(targetDir + "\\" + entry.Name)) {
                    int size = 2048;
                    byte[] data = new byte[2048];
                    while (true) {
                      // Read returns the bytes of the current entry only and returns 0 at the
                      // entry's end, which ends the copy for this file.
                      size = s.Read(data, 0, data.Length);
                      if (size > 0) {
                        fsw.Write(data, 0, size);
                      } else {
                        break;
                      }
                    }
                    fsw.Close();
                    ncalldn.Logger.w("updated. " + targetDir + "\\" + entry.Name);
                  }
                }
              }
              s.Close();
            }
          } catch (System.Exception e) {
            System.Console.WriteLine(e.StackTrace);
            throw;
          }
        }

        /// <summary>
        /// Both paths are made absolute, with ".." resolved, and compared without case; "C:\dn" and
        /// "C:\dn\..\x.exe" give "C:\x.exe", which does not start with "C:\dn\", so the result is
        /// false. The trailing separator stops "C:\dn2\f" from counting as inside "C:\dn". A path
        /// that cannot be resolved also gives false.
        /// </summary>
        private static bool isUnderDir(string baseDir, string path) {
          try {
            string root = System.IO.Path.GetFullPath(baseDir + "\\");
            string full = System.IO.Path.GetFullPath(path);
            return full.StartsWith(root, System.StringComparison.OrdinalIgnoreCase);
          } catch (System.Exception) {
            return false;
          }
        }


        /// <summary>
        /// Closing the form also raises FormClosed, so Logger.close runs on this path as well.
        /// </summary>
        private void doFail() {
            System.Windows.Forms.MessageBox.Show("다운로드중 오류가 발생했습니다",
              ncalldn.config.Prog.Name,
              System.Windows.Forms.MessageBoxButtons.OK,
              System.Windows.Forms.MessageBoxIcon.Error);
            this.Close();
        }

        private void DnMain_Shown(object sender, System.EventArgs e) {
            this.btnOk.Enabled = false;
            if (chkDownFolder()) {
              string[] args = System.Environment.GetCommandLineArgs();
                // Element 0 is the program's own path, so three real arguments are needed: index
                // URL, target directory and starter file name.
                if (args.Length >= 4) {
                    mIndex = args[1];
                    mTargetDir = args[2];
                    mStarter = args[3];
                } else {
                    System.Windows.Forms.MessageBox.Show("잘못된 다운로드 정보입니다.",
                      ncalldn.config.Prog.Name,
                      System.Windows.Forms.MessageBoxButtons.OK,
                      System.Windows.Forms.MessageBoxIcon.Error);
                    this.Close();
                    return;
                }
                System.Uri url = new System.Uri(mIndex);
                mDnUrlDir = url.Scheme + "://";
                mDnUrlDir += url.Authority;
                // The loop stops one segment short, so the last segment, the index file name, is
                // excluded; it is used instead as the local file name inside mDnFolder.
                for (int i = 0; i < url.Segments.Length - 1; i++) {
                    mDnUrlDir += url.Segments[i];
                }
                DownInf userSt =
                  new DownInf(mDnFolder + @"\" + url.Segments[url.Segments.Length - 1],
                  downType.index);
                mWebCli.DownloadFileAsync(url, userSt.mFile, userSt);
            } else {
                System.Windows.Forms.MessageBox.Show("로컬컴퓨터에 다운로드 할수 없습니다.",
                  ncalldn.config.Prog.Name,
                  System.Windows.Forms.MessageBoxButtons.OK,
                  System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        #endregion

        /// <summary>
        /// Chececks whether the destination folder is writeable or not.
        /// If not, try another folder while increasing the folderIndex between 1 and 1000.
        /// You can write up to 1000 downloads at the same time.
        /// </summary>
        /// <returns>true if a new download folder was created.</returns>
        private bool chkDownFolder() {
            // Tries the base folder first, then the base name followed by 1, 2 and so on. If the
            // base and names 1 to 1000 all exist, folderIdx reaches 1001 and the search fails. The
            // first name not yet present is created; a failure to create it also returns false.
            string dnBase =
              System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath)
              + @"\" + ncalldn.config.Download.Folder;
            System.IO.DirectoryInfo dirInfo =
              new System.IO.DirectoryInfo(dnBase);
            int folderIdx = 1;
            int maxPgm = 1000;
            string folderName = dnBase;
            while (dirInfo.Exists) {
                if (folderIdx > maxPgm) {
                    return false;
                } else {
                    folderName = dnBase + folderIdx++.ToString();
                    dirInfo = new System.IO.DirectoryInfo(folderName);
                }
            }
            mDnFolder = folderName;
            dirInfo = new System.IO.DirectoryInfo(folderName);
            try {
                dirInfo.Create();
            } catch (System.Exception) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Delete the downloaded files.
        /// </summary>
        private void deleteDnFiles() {
            // Deletes the whole download folder recursively, including anything unzipped or left
            // there; errors are ignored, so the form can still close.
            System.IO.DirectoryInfo dirInfo =
              new System.IO.DirectoryInfo(mDnFolder);
            if (dirInfo.Exists) {
                try {
                    dirInfo.Delete(true);
                } catch (System.Exception) {
                }
            }
        }

        #region Buttons Controller

        /// <summary>
        /// Tries to execute the downloaded nc client program if downloaded successfully.
        /// If there are checks on chkDelDn, the downloaded files will be deleted.
        /// </summary>
        /// <param name="sender">Object that concern Event.</param>
        /// <param name="e">EventArgs for Btn_Ok.</param>
        private void btnOk_Click(object sender, System.EventArgs e) {
            // The starter is looked up in the target directory, not the download folder, so
            // deleting the downloads first does not affect the launch.
            System.IO.FileInfo fi =
              new System.IO.FileInfo(mTargetDir + @"\" + mStarter);
            if (chkDelDn.Checked) deleteDnFiles();
            if (fi.Exists) {
                System.Diagnostics.Process proc =
                  new System.Diagnostics.Process();
                // The working directory is set to the target directory so the started program runs
                // from its install location.
                proc.StartInfo.FileName = mTargetDir + @"\" + mStarter;
                proc.StartInfo.WorkingDirectory = mTargetDir;
                proc.Start();
            } else {
                System.Windows.Forms.MessageBox.Show("실행파일이 존재하지 않습니다.",
                  ncalldn.config.Prog.Name,
                  System.Windows.Forms.MessageBoxButtons.OK,
                  System.Windows.Forms.MessageBoxIcon.Error);
            }
            this.Close();
        }

        /// <summary>
        /// Stops downloading and delete the downloaded files if btnCancel is clicked.
        /// </summary>
        /// <param name="sender">Object that concern Event.</param>
        /// <param name="e">EventArgs for Btn_Cancel.</param>
        private void btnCancel_Click(object sender, System.EventArgs e) {
            // CancelAsync makes Completed see a cancelled download, so no further files are
            // started.
            mWebCli.CancelAsync();
            if (chkDelDn.Checked) deleteDnFiles();
            this.Close();
        }

        #endregion

        private void DnMain_FormClosed(object sender,
          System.Windows.Forms.FormClosedEventArgs e) {
            ncalldn.Logger.close();
        }

        #region Initialization

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Attaches the Load, Shown and FormClosed handlers that drive the download, and the two
        /// button handlers. ControlBox is off, so the buttons are the only way the user can close
        /// the form. chkDelDn starts checked, so downloads are deleted by default.
        /// </summary>
        private void InitializeComponent() {
          this.PgTot = new System.Windows.Forms.ProgressBar();
          this.btnOk = new System.Windows.Forms.Button();
          this.btnCancel = new System.Windows.Forms.Button();
          this.PgStep = new System.Windows.Forms.ProgressBar();
          this.chkDelDn = new System.Windows.Forms.CheckBox();
          this.SuspendLayout();
          // 
          // PgTot
          // 
          this.PgTot.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
          this.PgTot.Location = new System.Drawing.Point(12, 56);
          this.PgTot.Name = "PgTot";
          this.PgTot.Size = new System.Drawing.Size(392, 23);
          this.PgTot.TabIndex = 0;
          // 
          // btnOk
          // 
          this.btnOk.Location = new System.Drawing.Point(114, 135);
          this.btnOk.Name = "btnOk";
          this.btnOk.Size = new System.Drawing.Size(75, 23);
          this.btnOk.TabIndex = 1;
          this.btnOk.Text = "실행";
          this.btnOk.UseVisualStyleBackColor = true;
          this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
          // 
          // btnCancel
          // 
          this.btnCancel.Location = new System.Drawing.Point(232, 135);
          this.btnCancel.Name = "btnCancel";
          this.btnCancel.Size = new System.Drawing.Size(75, 23);
          this.btnCancel.TabIndex = 2;
          this.btnCancel.Text = "취소";
          this.btnCancel.UseVisualStyleBackColor = true;
          this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
          // 
          // PgStep
          // 
          this.PgStep.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
          this.PgStep.Location = new System.Drawing.Point(12, 16);
          this.PgStep.Name = "PgStep";
          this.PgStep.Size = new System.Drawing.Size(392, 23);
          this.PgStep.TabIndex = 3;
          // 
          // chkDelDn
          // 
          this.chkDelDn.AutoSize = true;
          this.chkDelDn.Checked = true;
          this.chkDelDn.CheckState = System.Windows.Forms.CheckState.Checked;
          this.chkDelDn.Location = new System.Drawing.Point(13, 102);
          this.chkDelDn.Name = "chkDelDn";
          this.chkDelDn.Size = new System.Drawing.Size(128, 16);
          this.chkDelDn.TabIndex = 4;
          this.chkDelDn.Text = "다운로드 파일 삭제";
          this.chkDelDn.UseVisualStyleBackColor = true;
          // 
          // DnMain
          // 
          this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 12F);
          this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
          this.ClientSize = new System.Drawing.Size(420, 180);
          this.ControlBox = false;
          this.Controls.Add(this.chkDelDn);
          this.Controls.Add(this.PgStep);
          this.Controls.Add(this.btnCancel);
          this.Controls.Add(this.btnOk);
          this.Controls.Add(this.PgTot);
          this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
          this.Name = "DnMain";
          this.Text = "프로그램 업데이트";
          this.TopMost = true;
          this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.DnMain_FormClosed);
          this.Load += new System.EventHandler(this.DnMain_Load);
          this.Shown += new System.EventHandler(this.DnMain_Shown);
          this.ResumeLayout(false);
          this.PerformLayout();

        }
        #endregion

    }
}
