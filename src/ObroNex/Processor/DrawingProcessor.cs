/*
 * Carries out the file and AutoCAD side of one drawing: deleting its files, opening a cached copy,
 * creating a new document, renaming its folder, writing a selection out as a block file, and
 * uploading. The processor holds one Drawing and its DrawingFile, which supplies the cache, temp
 * and thumbnail paths. Uploading is asynchronous: a background task hashes the file and skips the
 * transfer when the remote hash matches; otherwise it renders a thumbnail and hands off to
 * Drawing.Upload. Meanwhile a timer and the upload callbacks update a progress notification
 * through the dispatcher. Delete and Rename run on a task but block until it ends.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LanvaRix.CAD;
using LanvaRix.CAD.Model;
using LanvaRix.CAD.Utils;
using ObroNex.Model;
using ObroNex.ui.windows;
using ObroNex.utils;
using Notifications.Wpf;
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Threading;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ObroNex.Processor
{
    /// <summary>
    /// 图纸处理
    /// </summary>
    public class DrawingProcessor
    {
        /// <summary>
        /// 图纸对象
        /// </summary>
        private Drawing dp_drawing;

        /// <summary>
        /// 图纸文件
        /// </summary>
        private DrawingFile drawingFile;

        /// <summary>
        /// 上传进度
        /// </summary>
        private UploadProgressBar uploadControl;

        /// <summary>
        /// Captured in UploadAsync from the calling thread. Timer ticks and upload callbacks post
        /// their UI changes through it, so those changes run on that thread.
        /// </summary>
        private Dispatcher dispatcher;

        /// <summary>
        /// Shows the progress control for up to thirty minutes; it is hidden on success or failure.
        /// </summary>
        private NotificationManager notificationManager;

        /// <summary>
        /// Ticks every 500 ms while hashing and thumbnail rendering run, advancing an estimated
        /// progress value. It is stopped before the transfer starts.
        /// </summary>
        private DrawingHandleTimer timer;

        /// <summary>
        /// 缩略图
        /// </summary>
        private string thumbPath;

        /// <summary>
        /// 当前进度
        /// </summary>
        private int progress;

        /// <summary>
        /// Set when success is first shown, so later progress events at 100% do not repeat the
        /// success steps.
        /// </summary>
        private bool uploaded;

        /// <summary>
        /// The DrawingFile is built from the drawing given here; Load builds it again after
        /// refreshing the drawing.
        /// </summary>
        public DrawingProcessor(Drawing drawing)
        {
            dp_drawing = drawing;
            drawingFile = new DrawingFile(drawing);
        }




        public bool Delete(out string message)
        {
            message = string.Empty;

            // The delete runs in the background and is waited for, so the caller learns whether the
            // files are gone, and why not.
            var error = string.Empty;
            var t_process = new Task<bool>(() =>
                                {
                                    try
                                    {
                                        drawingFile.DeleteCacheFile();
                                        drawingFile.DeleteRemoteFile();
                                        drawingFile.DeleteTempFile();
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.LogError($"drawing delete failed!", "", e);
                                        error = e.Message;
                                        return false;
                                    }

                                    return true;
                                });
            // The steps run in order: cache, remote, temp. An exception stops the remaining steps
            // and is logged.
            t_process.Start();
            // Result blocks the calling thread until the task ends; the error text is captured by
            // the lambda and handed back through message.
            var deleted = t_process.Result;
            message = error;
            return deleted;
        }

        /// <summary>
        /// Fetches the remote detail to refresh Hash and FileUrl, rebuilds DrawingFile from the
        /// updated drawing, and gets a local file path from AvailableFile. It then records that
        /// path in the JSON store and opens the file. Any exception returns false with its text in
        /// message.
        /// </summary>
        public bool Load(DocumentBeginCloseEventHandler beginCloseHandler, CommandEventHandler commandEventHandler, out string message)
        {
            message = string.Empty;
            try
            {
                var drawingDetail = Drawing.GetDrawingDetail(dp_drawing.AnyGuid);
                // With no remote detail, the drawing keeps its existing Hash and FileUrl.
                if (drawingDetail != null)
                {
                    dp_drawing.Hash = drawingDetail.Hash;
                    dp_drawing.FileUrl = drawingDetail.FileUrl;
                }
                drawingFile = new DrawingFile(dp_drawing);
                string cachePath = drawingFile.AvailableFile();
                dp_drawing.LocalFilePath = cachePath;
                DrawingJsonManager.Default.Update(dp_drawing);
                return CadOpenDrawing(cachePath, beginCloseHandler, commandEventHandler);
            }
            catch (Exception e)
            {
                message = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Opens the file through the COM interop object model, then wires the close and command
        /// handlers onto the document that is active afterwards. It always returns true; a failure
        /// throws up to Load.
        /// </summary>
        private bool CadOpenDrawing(string file, DocumentBeginCloseEventHandler beginCloseHandler, CommandEventHandler commandEventHandler)
        {
            Autodesk.AutoCAD.Interop.AcadApplication acad = (Autodesk.AutoCAD.Interop.AcadApplication)Application.AcadApplication;
            // The second argument of Open is the read-only flag, true whenever the drawing is not
            // UnHandle.
            Autodesk.AutoCAD.Interop.AcadDocument tempDoc = acad.Documents.Open(file, dp_drawing.HandleStatus != (int)NestData.HandleStatus.UnHandle);
            // savefilepath is pointed at the drawing's cache folder for this document.
            tempDoc.SetVariable("savefilepath", drawingFile.CachePath);
            Document document = Application.DocumentManager.MdiActiveDocument;
            // 不是我的工况图纸，所有都只能只读
            if (dp_drawing.HandleStatus != (int)NestData.HandleStatus.UnHandle)
            {
                document.LockDocument();
            }

            // Adding a null handler does nothing, which is how the read-only load in FileHandler
            // skips save tracking.
            document.BeginDocumentClose += beginCloseHandler;
            document.CommandEnded += commandEventHandler;
            // IsLoading marks the drawing as open in AutoCAD; DocBeginClose in FileHandler clears
            // it.
            dp_drawing.IsLoading = true;
            dp_drawing.LocalFilePath = file;
            return true;
        }


        /// <summary>
        /// 块上传
        /// </summary>
        public bool BlockUpload()
        {
            // Wblock writes the selection to the cache path before the upload reads the file. Its
            // exceptions propagate to the caller, so the upload is not started.
            Wblock();
            UploadAsync();
            return true;
        }

        private void Wblock()
        {
            // The document must be locked because this runs outside a CAD command context. The
            // lock is released at the end, also when the block cannot be written.
            var docLock = Application.DocumentManager.MdiActiveDocument.LockDocument();
            string path;
            try
            {
                SelectionSet selResult = Application.DocumentManager.MdiActiveDocument.Editor.SelectImplied().Value;
                // The selection is taken from the implied (pre-selected) set. With nothing selected,
                // Value is null and there is no block to upload.
                if (selResult == null)
                    throw new InvalidOperationException("请先选择要上传的图形！");
                ObjectIdCollection ids = new ObjectIdCollection();
                foreach (ObjectId id in selResult.GetObjectIds())
                {
                    ids.Add(id);
                }
                // Database.Wblock copies the selected objects into a new database with the origin
                // as base point; the using block disposes that database after it has been saved.
                using (Database db = Application.DocumentManager.MdiActiveDocument.Database.Wblock(ids, new Point3d()))
                {
                    path = drawingFile.CachePath;
                    dp_drawing.Extension = dp_drawing.DefaultExtension;
                    using (Transaction trans = db.TransactionManager.StartTransaction())
                    {
                        // A DWG file is saved in the DwgVersion.AC1032 format; any other format is
                        // written as DXF.
                        if (dp_drawing.Format == DrawingFormat.Dwg)
                        {
                            db.SaveAs(path, DwgVersion.AC1032);
                        }
                        else
                        {
                            db.DxfOut(path, 1, true);
                        }
                        trans.Commit();
                    }
                }
            }
            finally
            {
                docLock.Dispose();
            }

            // After writing, the drawing is marked as not open, pointed at the written file, and
            // added to LanvaRixPluginApplication.LastSelectedJob.
            dp_drawing.IsLoading = false;
            dp_drawing.LocalFilePath = path;
            LanvaRixPluginApplication.LastSelectedJob.AddDrawing(0, dp_drawing);
        }



        /// <summary>
        /// Shows the progress notification, starts the timer and launches the upload task, then
        /// returns at once; nothing observes the task's result.
        /// </summary>
        public void UploadAsync()
        {
            uploadControl = new UploadProgressBar(dp_drawing);
            dispatcher = Dispatcher.CurrentDispatcher;
            notificationManager = new NotificationManager(Dispatcher.CurrentDispatcher);
            notificationManager.ShowV2(uploadControl, "", TimeSpan.FromMinutes(30), null, null);
            timer = new DrawingHandleTimer(500, ProgressDrawingHandle);
            timer.Start();
            Task<bool> t_upload = new Task<bool>(() =>
            {
                try
                {
                    // Set inside the task, so the StatusFilter delete and rename checks see it
                    // only once the task has started. Each end path clears it again: a hash match,
                    // completion, progress reaching 100%, or failure.
                    dp_drawing.IsUpLoading = true;

                    string filePath = VerifyDrawingFile();

                    //hash验证
                    AutoResetEvent[] waitHandles = new AutoResetEvent[2];
                    waitHandles[0] = new AutoResetEvent(false);
                    waitHandles[1] = new AutoResetEvent(false);
                    Task<string> hash = HashDrawing(filePath, waitHandles[0]);
                    // Result blocks this background task until the MD5 is ready.
                    string drawingHash = hash.Result;
                    Drawing remoteDrawing = Drawing.GetDrawingDetail(dp_drawing.AnyGuid);
                    // An unchanged file (same hash as the remote copy) is not sent again. Success
                    // is shown on the dispatcher and the notification closes after two seconds.
                    if (remoteDrawing != null && remoteDrawing.Hash == drawingHash)
                    {
                        timer.Stop();
                        timer.Dispose();
                        dispatcher.BeginInvoke(new Action(() =>
                        {
                            uploadControl.Success();
                            notificationManager.Hide(TimeSpan.FromSeconds(2));
                            uploaded = true;
                            dp_drawing.IsUpLoading = false;

                        }));


                        return true;
                    }
                    Task<string> thumb = ThumbDrawing(filePath, waitHandles[1]);
                    // Result already waits for the thumbnail, and the hash finished above, so
                    // WaitAll returns once both events are set.
                    thumbPath = thumb.Result;
                    WaitHandle.WaitAll(waitHandles);
                    timer.Stop();
                    timer.Dispose();
                   // The task's result is Drawing.Upload's return value; progress and completion
                   // arrive later through the two callbacks.
                   return  dp_drawing.Upload(filePath, thumbPath, drawingHash, FileUploadProgressChanged, FileUploadCompleted); 
                }
                catch (Exception e)
                {
                    // Whatever step failed, the timer ends and the failure is shown.
                    Logger.LogError($"drawing upload failed!", "", e);
                    timer.Dispose();
                    UploadFailed(e.GetBaseException().Message);
                    return false;
                }
            });


            t_upload.Start();
        }

        /// <summary>
        /// Runs on a timer thread; the update is posted to the dispatcher. Each tick adds 1, so ten
        /// seconds of hashing and rendering reach 20.
        /// </summary>
        private void ProgressDrawingHandle(object sender, ElapsedEventArgs e)
        {
            dispatcher.BeginInvoke(new Action(() =>
            {
                progress = progress + 1;
                uploadControl.Progress = progress;
            }));
        }

        /// <summary>
        /// Computes the file's MD5 on the thread pool and signals the event after it is done.
        /// </summary>
        private Task<string> HashDrawing(string filePath, AutoResetEvent autoResetEvent)
        {
            return Task.Run(() =>
            {
                string md5 = FileUtil.MD5(filePath);
                autoResetEvent.Set();
                return md5;
            });
        }

        /// <summary>
        /// Renders a PNG to the thumbnail path; the returned path is stored in thumbPath and
        /// deleted once the upload ends.
        /// </summary>
        private Task<string> ThumbDrawing(string drawingPath, AutoResetEvent autoResetEvent)
        {
            return Task.Run(() =>
            {
                var thumb = DrawingUtil.DrawingToPng(drawingPath, drawingFile.ThumbPath);
                autoResetEvent.Set();
                return thumb;
            });
        }



        /// <summary>
        /// 验证上传图纸的合法性
        /// </summary>
        private string VerifyDrawingFile()
        {
            // A file that FileUtil.IsUsed reports as in use, such as one still open in AutoCAD, is
            // copied to the temp path after any old temp file is removed, and the copy is uploaded
            // instead.
            var cachePath = dp_drawing.LocalFilePath;
            if (FileUtil.IsUsed(cachePath))
            {
                drawingFile.DeleteTempFile();
                File.Copy(cachePath, drawingFile.TempPath);
                return drawingFile.TempPath;
            }
            return cachePath;
        }


        /// <summary>
        /// Success is handled in the progress callback; this callback only clears the uploading
        /// flag and reports errors or cancellation.
        /// </summary>
        private void FileUploadCompleted(object sender, UploadFileCompletedEventArgs e)
        {
            dp_drawing.IsUpLoading = false;
            if (e.Error != null || e.Cancelled)
                UploadFailed(e.Cancelled ? "上传已取消！" : e.Error.Message);
        }

        /// <summary>
        /// Ends a failed upload: the progress notification closes, the error is shown and the
        /// thumbnail is removed.
        /// </summary>
        private void UploadFailed(string message)
        {
            dp_drawing.IsUpLoading = false;
            dispatcher.BeginInvoke(new Action(() =>
            {
                notificationManager.Hide(TimeSpan.Zero);
                NortevanNotification.ShowError("上传失败！", message);
                // thumbPath is still null when the failure came before rendering;
                // File.Exists(null) returns false, so nothing is deleted.
                if (File.Exists(thumbPath)) File.Delete(thumbPath);
            }));
        }

        private void FileUploadProgressChanged(object sender, UploadProgressChangedEventArgs e)
        {
            dispatcher.BeginInvoke(new Action(() =>
            {
                if (uploadControl != null)
                {
                    // The transfer fills the space left after the timer's value. For example, with
                    // progress at 20 and the upload at 50%, the bar shows 20 + (int)(0.5 × 80) =
                    // 60, and it reaches 100 at 100%.
                    uploadControl.Progress = progress + (int)(e.ProgressPercentage * 0.01 * (100 - progress));
                }
                // The first event at 100% completes the upload. If Guid is empty it takes
                // TempGuid, the record is updated in the JSON store, and the thumbnail is deleted.
                if (e.ProgressPercentage >= 100 && !uploaded)
                {
                    uploadControl.Success();
                    notificationManager.Hide(TimeSpan.FromSeconds(2));
                    uploaded = true;
                    dp_drawing.IsUpLoading = false;
                    if (string.IsNullOrEmpty(dp_drawing.Guid)) dp_drawing.Guid = dp_drawing.TempGuid;
                    DrawingJsonManager.Default.Update(dp_drawing);
                    System.IO.File.Delete(thumbPath);
                }
            }));
        }

        /// <summary>
        /// Moves the local file into a folder named
        /// "{Location}{ParentFullPath}\\{newName}_{AnyGuid}" and renames it "{newName}{Extension}".
        /// The caller waits for the move, and success means no error text was captured.
        /// </summary>
        public bool Rename(string newName, out string message)
        {
            message = string.Empty;
            var error = string.Empty;
            var t_process = new Task(() =>
                                {
                                    try
                                    {
                                        string dir = String.Format("{0}{1}\\{2}_{3}", drawingFile.Location, drawingFile.ParentFullPath, newName, dp_drawing.AnyGuid);
                                        // When dir is an absolute path, Path.Combine returns its
                                        // second argument. For example, Location "D:\\cache\\",
                                        // ParentFullPath "job1", newName "plate", AnyGuid "g1" and
                                        // Extension ".dwg" give
                                        // "D:\\cache\\job1\\plate_g1\\plate.dwg".
                                        string newPath = Path.Combine(dir, $"{dir}\\{newName}{dp_drawing.Extension}");
                                        if (!Directory.Exists(dir))
                                        {
                                            Directory.CreateDirectory(dir);
                                        }
                                        // With no local file present, only LocalFilePath changes.
                                        if (File.Exists(dp_drawing.LocalFilePath))
                                        {
                                            File.Move(dp_drawing.LocalFilePath, newPath);
                                            // After the move, the old folder is emptied of every
                                            // remaining file and then removed, unless it is the
                                            // new folder itself.
                                            string oldDir = dp_drawing.LocalFilePath.Substring(0, dp_drawing.LocalFilePath.LastIndexOf("\\"));
                                            if (!string.Equals(oldDir, dir, StringComparison.OrdinalIgnoreCase))
                                            {
                                                string[] remainFiles = Directory.GetFiles(oldDir);
                                                if (remainFiles.Length > 0)
                                                {
                                                    foreach (var remainFile in remainFiles)
                                                    {
                                                        File.Delete(remainFile);
                                                    }
                                                }
                                                Directory.Delete(oldDir);
                                            }
                                        }
                                        dp_drawing.LocalFilePath = newPath;
                                    }
                                    catch (Exception e)
                                    {
                                        // A failure is logged and reported to the caller, which
                                        // waits for the rename.
                                        Logger.LogError($"drawing rename failed!", "", e);
                                        error = e.Message;
                                    }
                                });
            t_process.Start();
            t_process.Wait();
            message = error;
            return string.IsNullOrEmpty(error);
        }


        /// <summary>
        /// Creates a document, makes it active, attaches the handlers, saves it at once to the
        /// cache path in AutoCAD's default save format, and marks the drawing as open. Any
        /// exception is logged and returned as false with its text.
        /// </summary>
        public bool New(DocumentBeginCloseEventHandler beginCloseHandler, CommandEventHandler commandEventHandler, out string message)
        {
            message = string.Empty;
            try
            {
                string fileName = $"{dp_drawing.Name}{dp_drawing.Extension}";
                DocumentCollection dm = Application.DocumentManager;
                var doc = dm.Add(fileName);
                dm.MdiActiveDocument = doc;
                Autodesk.AutoCAD.Interop.AcadApplication acad = (Autodesk.AutoCAD.Interop.AcadApplication)Application.AcadApplication;
                // The COM ActiveDocument is the document just added, because it was made active on
                // the line above.
                Autodesk.AutoCAD.Interop.AcadDocument nCreateDoc = acad.ActiveDocument;
                doc.BeginDocumentClose += beginCloseHandler;
                doc.CommandEnded += commandEventHandler;
                string path = drawingFile.CachePath;
                nCreateDoc.SaveAs(path, (int)Application.DocumentManager.DefaultFormatForSave);
                dp_drawing.IsLoading = true;
                dp_drawing.LocalFilePath = path;
                return true;
            }

            catch (Exception e)
            {
                message = e.Message;
                Logger.LogError($"create drawing failed!", "", e);
                return false;
            }
        }
    }

    /// <summary>
    /// Wraps a repeating System.Timers.Timer whose handler is attached only between Start and Stop.
    /// Its Elapsed events run on thread-pool threads, which is why ProgressDrawingHandle posts to
    /// the dispatcher.
    /// </summary>
    public class DrawingHandleTimer
    {
        private System.Timers.Timer _timer;

        private ElapsedEventHandler _handler;
        public DrawingHandleTimer(long interval, ElapsedEventHandler handler)
        {
            _timer = new System.Timers.Timer(interval);
            // AutoReset makes the timer fire every interval instead of once.
            _timer.AutoReset = true;
            _handler = handler;
        }

        public void Start()
        {
            _timer.Elapsed += _handler;
            _timer.Start();
        }

        public void Stop()
        {
            // The handler is detached along with stopping the timer, so a later Start attaches it
            // again exactly once.
            _timer.Elapsed -= _handler;
            _timer.Stop();
        }

        /// <summary>
        /// After Dispose the inner timer is null, so calling Start or Stop again would throw; a
        /// second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_timer == null) return;
            _timer.Dispose();
            _timer = null;
        }
    }
}
