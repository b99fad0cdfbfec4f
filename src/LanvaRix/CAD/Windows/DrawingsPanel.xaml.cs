/*
 * Shows the current user's jobs and drawings as a tree in an AutoCAD palette and handles the
 * create, rename, delete, load, preview and upload actions on them. LoadData starts a
 * BackgroundWorker: LoadDataDoWork fetches jobs with the current search key and filters into the
 * static jobs list, and LoadDataCompleted either merges them into the shared static
 * nestViewModelTree or rebuilds it and rebinds the TreeView. Reloads come from a websocket
 * message, the refresh button, a filter change, or a search that runs on Enter or after a 2-second
 * pause in typing. Right-clicks and clicks set lastTreeViewItem and lastTextBox, which the
 * context-menu handlers read as the target node. New and renamed names are sent to the server by
 * SaveNestViewModel when the inline TextBox gets Enter, loses focus, or the panel is clicked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using LanvaRix.CAD.Component;
using LanvaRix.CAD.Model;
using LanvaRix.CAD.Utils;
using ObroNex.Core;
using ObroNex.Handler;
using ObroNex.Model;
using ObroNex.ui.windows;
using Exception = System.Exception;
using MenuItem = System.Windows.Controls.MenuItem;
using LanvaRix.CAD.Windows;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Drawing = LanvaRix.CAD.Model.Drawing;

namespace LanvaRix.CAD.Windows
{
    /// <summary>
    ///     DrawingsPanel.xaml 的交互逻辑
    /// </summary>
    public partial class DrawingsPanel : UserControl
    {
        /// <summary>
        /// Set to true only in the Loaded handler. The filter and search handlers return early
        /// until then, so the constructor can set the saved filter indexes without saving them or
        /// starting a load.
        /// </summary>
        bool hasPanelInit = false;
        /// <summary>
        /// Set by LoadData only when the worker is idle. StartLoadingAnimation reads it to add the
        /// refresh spin, and LoadDataCompleted reads it to choose between a merge and a rebuild.
        /// </summary>
        private bool IsRefresh = false;
        /// <summary>
        /// Guards OnDrawingUploadClick against starting a second upload while one is still running.
        /// </summary>
        private bool IsUploading = false;

        private Storyboard loadingStoryboard;
        /// <summary>
        /// The drawing whose normal load failed. LoadDrawingReadOnly reads it when the user
        /// confirms the failure message.
        /// </summary>
        private Drawing _lastDrawing;
        /// <summary>
        /// The name TextBox of the node last right-clicked or committed with Enter. Rename selects
        /// its text, and Window_MouseDown commits it.
        /// </summary>
        private TextBox lastTextBox;
        /// <summary>
        /// The node the menu actions work on. It is set by a click or right-click, and AddNode
        /// moves it to the container of the node it creates. AddDrawing, AddJob and AddFolder read
        /// their parent job from its DataContext.
        /// </summary>
        private TreeViewItem lastTreeViewItem;
        /// <summary>
        /// Static, so every panel instance and every reload share one tree model. LoadDataCompleted
        /// either refreshes it or clears and refills it.
        /// </summary>
        public static NestViewModelTree nestViewModelTree = new NestViewModelTree();
        /// <summary>
        /// Holds the job list from the last successful load. The static path helpers TraceJobs and
        /// GetDrawingRealPath search it.
        /// </summary>
        private static List<Job> jobs = new List<Job>();
        private DoubleAnimation refreshAnimation;
        private DoubleAnimation reloadAnimation;
        private string filterTimeStr = "lastMonth";
        /// <summary>
        /// Status code sent to the server; 2 matches the "all" choice in GetFilterStatusByIndex.
        /// </summary>
        private int filterStatus = 2;
        /// <summary>
        /// Changed only when a search runs, from the timer or from Enter. Typing alone does not
        /// change it.
        /// </summary>
        private string searchKey = "";
        private BackgroundWorker LoadDataBgWorker = new BackgroundWorker();

        /// <summary>
        /// Built during field initialisation from the current user's team code, so a user must
        /// already be logged in when the panel is constructed.
        /// </summary>
        LanvaRixClientWebSocket _websocket = new LanvaRixClientWebSocket(UserManager.Default.CurrentUser.TeamCode, MachineCode.GetMachineCodeString());
        public DrawingsPanel()
        {
            InitializeComponent();
            InitializeBackgroundWorker();
            // Runs each time the palette shows the control. It connects the websocket, prepares
            // the spin animations, and then does a full rebuild load.
            Loaded += (sender, e) =>
            {
                _websocket.Connect(ReceiveWebSocketData);

                InitAnimation();
                hasPanelInit = true;
                LoadData(false);
            };
            // Makes the job ScrollViewer fill the height left under the title bar. Zero or
            // negative results are skipped, which can happen before layout.
            SizeChanged += (sender, e) =>
            {
                var jobsMaxHeight = this.ActualHeight - TitlePannel.ActualHeight;
                if (jobsMaxHeight > 0) JobsSv.Height = jobsMaxHeight;
            };
            Unloaded += (sender, e) =>
            {
                // Clears the application-wide job selection when the panel leaves the palette.
                LanvaRixPluginApplication.LastSelectedJob = null;
                // A panel taken off the palette stops listening; Loaded connects again if it comes back.
                _websocket.Close();
            };
            // Assigned with "=", which replaces whatever handler the palette held before, so the
            // most recently constructed panel receives the state changes.
            LanvaRixPaletteSet.Default.StateChanged = StateChanged;

            // The stored filters are 1-based, and 0 means nothing has been saved. For example, a
            // stored LastFilterTime of 2 gives index 1, which selects the second entry and
            // "lastWeek". A value of 0 gives -1, so the field defaults stay.
            var filterTimeIndex = UserManager.Default.CurrentUser.LastFilterTime - 1;
            var filterStatusIndex = UserManager.Default.CurrentUser.LastFilterStatus - 1;
            if (filterTimeIndex >= 0)
            {
                TimeFilterCb.SelectedIndex = filterTimeIndex;
                filterTimeStr = GetFilterTimeStrByIndex(filterTimeIndex);
            }

            if (filterStatusIndex >= 0)
            {
                StatusFilterCb.SelectedIndex = filterStatusIndex;
                filterStatus = GetFilterStatusByIndex(filterStatusIndex);
            }
        }
        /// <summary>
        /// When the palette is hidden, the websocket is closed and disposed.
        /// </summary>
        private void StateChanged(object sender, PaletteSetStateEventArgs e)
        {
            //panel hidden
            if (e.NewState == StateEventIndex.Hide)
            {
                _websocket.Close();
                _websocket.Dispose();
            }
        }

        private void ReceiveWebSocketData(string data)
        {
            // A message containing the connection-failure text is ignored. Any other message
            // triggers a quiet reload.
            if (data.Contains("无法连接到远程服务器"))
            {
            }
            else
            {
                // If a load is already running, the push is dropped. Otherwise the tree is merged
                // (isRefresh true) without the loading spinner.
                if (nestViewModelTree.IsLoading)
                    return;

                LoadData(true, false);
            }
        }

        /// <summary>
        /// 初始化刷新动画
        /// </summary>
        private void InitAnimation()
        {
            // Builds two endless one-second 0→360 degree spins, one for RefreshImg and one for
            // ReloadImg. They are targeted by element name, so Storyboard.Begin(this) in
            // StartLoadingAnimation resolves them in this control's name scope. Nothing starts
            // here.
            refreshAnimation = new DoubleAnimation();
            refreshAnimation.From = 0;
            refreshAnimation.To = 360;
            refreshAnimation.Duration = new Duration(TimeSpan.FromSeconds(1));
            refreshAnimation.AutoReverse = false;
            refreshAnimation.RepeatBehavior = RepeatBehavior.Forever;

            RefreshImg.RenderTransform = RefreshRtf;
            Storyboard.SetTargetName(refreshAnimation, RefreshImg.Name);
            Storyboard.SetTargetProperty(refreshAnimation,
                new PropertyPath("RenderTransform.Angle"));

            //loading
            reloadAnimation = new DoubleAnimation();
            reloadAnimation.From = 0;
            reloadAnimation.To = 360;
            reloadAnimation.Duration = new Duration(TimeSpan.FromSeconds(1));
            reloadAnimation.AutoReverse = false;
            reloadAnimation.RepeatBehavior = RepeatBehavior.Forever;

            ReloadImg.RenderTransform = LoadingRtf;
            Storyboard.SetTargetName(reloadAnimation, ReloadImg.Name);
            Storyboard.SetTargetProperty(reloadAnimation,
                new PropertyPath("RenderTransform.Angle"));
        }

        /// <summary>
        /// Tree滚轮事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnJobsMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Re-raises the wheel event on the outer JobsSv, so the outer ScrollViewer scrolls
            // even when the pointer is over the tree.
            var wheelEvent = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = MouseWheelEvent,
                Source = sender
            };
            JobsSv.RaiseEvent(wheelEvent);
        }

        /// <summary>
        /// Tree双击事件（预览）
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTreeViewDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is TreeViewItem)
            {
                // Deferred through the Dispatcher so the preview window opens after the
                // double-click has finished. Only drawing nodes open a preview.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    var treeViewItem = sender as TreeViewItem;
                    var nestViewModel = treeViewItem.DataContext as NestViewModel;
                    if (nestViewModel.Data is Drawing)
                        PreviewDrawing(nestViewModel);
                }));
            }
        }

        /// <summary>
        /// Records the clicked item and marks a clicked job as the selected job. For DataType 1
        /// nodes it also fetches the job's drawings, once, on the first click.
        /// </summary>
        private void OnItemClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is TreeViewItem)
            {
                var treeViewItem = sender as TreeViewItem;
                lastTreeViewItem = treeViewItem;
                var nestViewModel = treeViewItem.DataContext as NestViewModel;

                if (nestViewModel.Data is Job)
                {
                    // The flat ViewModels list can hold several entries for the same job ID, so
                    // each one gets the item's current IsExpanded value.
                    var nestDataJob = nestViewModel.Data as Job;
                    // Copies the item's expanded state onto every Job in the flat ViewModels list
                    // with the same ID, so a later refresh can restore it.
                    foreach (var viewModel in nestViewModelTree.ViewModels)
                    {
                        if (viewModel.Data is Job)
                        {
                            var viewModelJob = viewModel.Data as Job;
                            if (viewModelJob.ID == nestDataJob.ID)
                            {
                                viewModelJob.IsExpanded = treeViewItem.IsExpanded;
                            }
                        }

                    }
                    
                }
                if (nestViewModel.Data is Job)
                {
                    LanvaRixPluginApplication.LastSelectedJob = nestViewModel;
                }

                //Job节点点击
                if (nestViewModel.DataType == 1)
                {
                    var job = nestViewModel.Data as Job;
                    if (job == null || job.IsLoaded)
                        return;

                    var drawings = Drawing.GetDrawingsByJobID(job.ID);
                    if (drawings != null && drawings.Count > 0)
                    {
                        foreach (var drawing in drawings)
                        {
                            drawing.Type = 3;
                            nestViewModel.AddDrawing(0, drawing);
                        }
                    }

                    // The job is marked loaded even when the fetch returned nothing or null, so an
                    // empty job is not queried again on later clicks.
                    job.IsLoaded = true;
                    job.IsExpanded = true;
                    treeViewItem.IsExpanded = true;

                    job.Drawings = drawings;

                    // The fetched list is also passed to DrawingJsonManager, and a null list is
                    // passed along the same way.
                    DrawingJsonManager.Default.AddAll(job.Drawings);
                }
            }
        }

        /// <summary>
        /// 上传当前图纸
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDrawingUploadClick(object sender, RoutedEventArgs e)
        {
            if (!IsUploading)
            {
                // Nothing happens without a current drawing, or when that drawing reports an
                // upload already in progress.
                var drawing = Drawing.CurrentDrawing;
                if (drawing == null || (drawing != null && drawing.IsUpLoading))
                    return;

                IsUploading = true;

                NestMessage msg = null;
                var nestDataOperation = new NestDataOperationExector(drawing, NestData.Operation.Upload);
                if (!nestDataOperation.Execute(out msg)) //失败确认后，会更新菜单显示
                {
                    if (msg != null)
                    {
                        msg.Show();
                    }
                }

                // Execute returns before this line, so the flag covers only the synchronous upload
                // call.
                IsUploading = false;
            }
        }

        /// <summary>
        /// OnMoreClick
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMoreClick(object sender, RoutedEventArgs e)
        {
            if (!PopupMore.IsOpen)
            {
                // Opens the "more" popup. Clicking again while it is open does nothing.
                PopupMore.IsOpen = true;
            }
        }

        /// <summary>
        /// 用户登出
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnLogoutClick(object sender, RoutedEventArgs e)
        {
            // Logs out, replaces everything in the palette with a login panel, shows the palette,
            // and closes the popup.
            UserManager.Default.Logout();
            LanvaRixPaletteSet.Default.Clear();
            LanvaRixPaletteSet.Default.Add("登录", new UserLogin(true));
            LanvaRixPaletteSet.Default.Show();
            PopupMore.IsOpen = false;
        }

        /// <summary>
        /// 刷新图纸
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnRefreshClick(object sender, RoutedEventArgs e)
        {

            // Ignored while a load is running. Otherwise it merges the new jobs into the tree and
            // shows both spinners.
            if (nestViewModelTree.IsLoading)
                return;

            LoadData(true);
        }

        /// <summary>
        /// 打开图层识别设置
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnLocationClick(object sender, RoutedEventArgs e)
        {
            // Opens the layer recognition settings as a modeless AutoCAD window.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(new DrawingLocation());
        }

        /// <summary>
        /// 过滤器时间Combox改变
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTimeFilterSelectChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!hasPanelInit) return;

            // Saves the choice 1-based, so a later constructor can restore it, then reloads in
            // merge mode.
            var s = (ComboBox)sender;
            var index = s.SelectedIndex;
            UserManager.Default.CurrentUser.LastFilterTime = index + 1;
            UserManager.Default.Save();
            this.filterTimeStr = GetFilterTimeStrByIndex(index);
            LoadData(true);
        }

        /// <summary>
        /// Index 1 gives "lastWeek" and index 2 gives "lastMonth". Any other index, 0 included,
        /// gives an empty string.
        /// </summary>
        private string GetFilterTimeStrByIndex(int index)
        {
            switch (index)
            {
                case 1:
                    return "lastWeek";
                case 2:
                    return "lastMonth";
                default:
                    return "";
            }
        }

        /// <summary>
        /// 过滤器状态Combox改变
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnStatusFilterSelectChanged(object sender, SelectionChangedEventArgs e)
        {
            // Works like the time filter: it saves a 1-based index, maps it to a status code, and
            // reloads in merge mode.
            if (!hasPanelInit) return;
            var s = (ComboBox)sender;
            var index = s.SelectedIndex;
            UserManager.Default.CurrentUser.LastFilterStatus = index + 1;
            UserManager.Default.Save();
            filterStatus = GetFilterStatusByIndex(index);
            LoadData(true);
        }

        /// <summary>
        /// Status codes sent to the server: 2 = all, 1 = finished, 0 = unfinished.
        /// </summary>
        private int GetFilterStatusByIndex(int index)
        {
            // The default branch also covers -1, which SelectedIndex reports when nothing is
            // selected, so the filter falls back to 2.
            switch (index)
            {
                case 0:
                    return 2;
                case 1:
                    return 1;
                case 2:
                    return 0;
                default:
                    return 2;
            }
        }

        /// <summary>
        /// SearcherTextChanged
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnSearcherTextChanged(object sender, TextChangedEventArgs e)
        {
            // The watermark is updated on every change, even before the panel is initialised. The
            // search itself is debounced below.
            string key = nameSearcher.Text;
            if (string.IsNullOrEmpty(key))
            {
                WaterText.Visibility = Visibility.Visible;
            }
            else
            {
                WaterText.Visibility = Visibility.Hidden;
            }

            if (!hasPanelInit) return;
            // Stopping and then starting resets the 2-second countdown, so the search runs only
            // after typing pauses for 2 seconds.
            StopTimer();
            StartTimer();
        }

        /// <summary>
        /// A one-shot 2000 ms System.Timers timer. Its Elapsed event runs on a thread-pool thread,
        /// so LoadNestData marshals back to the Dispatcher.
        /// </summary>
        private System.Timers.Timer searchTimer = new System.Timers.Timer(2000);
        private void StartTimer()
        {
            // StopTimer always detaches the handler before StartTimer attaches it again, so at
            // most one LoadNestData subscription exists. AutoReset false makes it fire once.
            searchTimer.Elapsed += LoadNestData;
            searchTimer.AutoReset = false;
            searchTimer.Enabled = true;
            searchTimer.Start();
        }
        private void StopTimer()
        {
            searchTimer.Elapsed -= LoadNestData;
            searchTimer.Enabled = false;
            searchTimer.Stop();
        }
        private void LoadNestData(object sender, ElapsedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The TextBox is read here on the UI thread. The search does a full rebuild
                // (isRefresh false), not a merge.
                searchKey = nameSearcher.Text;
                LoadData(false);
            }));
        }

        private void LoadData(bool isRefresh = false, bool needLoadingAnimation = true)
        {
            // A call made while the worker is busy is ignored, not queued, and its isRefresh and
            // animation arguments are lost.
            if (!LoadDataBgWorker.IsBusy)
            {
                IsRefresh = isRefresh;

                if (needLoadingAnimation) StartLoadingAnimation();

                LoadDataBgWorker.RunWorkerAsync();
            }
        }

        private void InitializeBackgroundWorker()
        {
            // Wired once, from the constructor, so each RunWorkerAsync raises one DoWork and one
            // completion.
            LoadDataBgWorker.DoWork += LoadDataDoWork;
            LoadDataBgWorker.RunWorkerCompleted += LoadDataCompleted;
        }
        private void LoadDataDoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Runs on the worker thread. IsLoading makes the refresh button, websocket pushes
                // and AddRootFolder skip their work until the completion handler clears it.
                nestViewModelTree.IsLoading = true;

                string errMsg;
                var loadedJobs = Job.GetJobs(searchKey, filterTimeStr, filterStatus, out errMsg);
                // A failed or refused query is shown, and the tree keeps what it holds.
                if (!string.IsNullOrEmpty(errMsg))
                {
                    NortevanNotification.ShowError(errMsg);
                    // Setting Cancel makes RunWorkerCompletedEventArgs.Cancelled true, so
                    // LoadDataCompleted leaves the tree unchanged.
                    e.Cancel = true;
                    return;
                }
                jobs = loadedJobs;
            }
            catch (Exception ex)
            {
                // After an exception, Cancel is not set, so the completion handler still runs and
                // applies the previous jobs list.
                nestViewModelTree.IsLoading = false;
                NortevanNotification.ShowError(ex.Message);                
            }
        }
        private void LoadDataCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Stops the spinners and clears IsLoading before checking for cancellation, so a
            // failed load does not block later loads.
            CancelLoadingAnimation();
            
            nestViewModelTree.IsLoading = false;
            if (e.Cancelled) return;

            if (IsRefresh)
            {
                // A merge lets the tree update the existing binding. A rebuild clears the model
                // and sets ItemsSource again from the collected view models.
                nestViewModelTree.Refresh(jobs);
            }
            else
            {
                nestViewModelTree.Clear();
                nestViewModelTree.Jobs = jobs;
                JobsTrv.ItemsSource = nestViewModelTree.Collected();
            }
        }

        /// <summary>
        /// StartLoadingAnimation
        /// </summary>
        private void StartLoadingAnimation()
        {
            // The Children list is cleared on each call so animations do not pile up. The reload
            // spin always runs, and the refresh spin is added only when IsRefresh is true at the
            // time the queued action runs. Begin(this, true) makes the storyboard controllable,
            // which CancelLoadingAnimation's Stop(this) needs.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (loadingStoryboard == null)
                    loadingStoryboard = new Storyboard();
                loadingStoryboard.Children.Clear();
                loadingStoryboard.Children.Add(reloadAnimation);
                if (IsRefresh)
                    loadingStoryboard.Children.Add(refreshAnimation);

                loadingStoryboard.Begin(this, true);

                ReloadImg.Visibility = Visibility.Visible;
            }));
        }
        /// <summary>
        /// StopLoadingAnimation
        /// </summary>
        private void CancelLoadingAnimation()
        {
            // Queued through the Dispatcher like the start action, so it runs after it. It stops
            // the storyboard and hides the reload image.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                loadingStoryboard.Stop(this);
                ReloadImg.Visibility = Visibility.Hidden;
            }));
        }

        /// <summary>
        /// Node MenuItem 点击事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventArgs"></param>
        private void OnNodeItemClick(object sender, RoutedEventArgs eventArgs)
        {
            try
            {
                // Before the action runs, a drawing node gets its ParentFullPath from the tree.
                // Unknown Tag values fall through with no action. Any exception is logged, not
                // rethrown.
                var menuItem = sender as MenuItem;
                var nestViewModel = menuItem.DataContext as NestViewModel;
                if (nestViewModel != null && nestViewModel.Data is Drawing)
                {
                    var drawing = nestViewModel.Data as Drawing;
                    drawing.ParentFullPath = nestViewModelTree.FullPathOfNode(nestViewModel);
                }

                var operation = menuItem.Tag as string;

                switch (operation)
                {
                    //job
                    case "AddFolder":
                        AddFolder(nestViewModel);
                        break;
                    case "AddRootFolder":
                        AddRootFolder();
                        break;
                    case "AddJob":
                        AddJob(nestViewModel);
                        break;
                    //drawing
                    case "PreviewDrawing":
                        PreviewDrawing(nestViewModel);
                        break;
                    case "LoadDrawing":
                        LoadDrawing(nestViewModel);
                        break;

                    //全部
                    case "Rename":
                        Rename(nestViewModel);
                        break;
                    case "Delete":
                        Delete(nestViewModel);
                        break;
                    case "AddDrawing":
                        AddDrawing(nestViewModel, nestViewModelTree.FullPathOfNode(nestViewModel));
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.LogError("onNodeItemClick failed!", e.Message, e);
            }
        }

        /// <summary>
        /// 加载成只读属性的图纸
        /// </summary>
        private void LoadDrawingReadOnly()
        {
            // Used as the YesAction of a failed load message. It retries _lastDrawing in read-only
            // mode and shows any new failure message.
            if (_lastDrawing != null)
            {
                NestMessage nestMsg = null;
                var execOperation = new NestDataOperationExector(_lastDrawing, NestData.Operation.LoadReadOnly);
                if (!execOperation.Execute(out nestMsg))
                    if (nestMsg != null)
                        nestMsg.Show();
            }
        }

        /// <summary>
        /// 加载图纸
        /// </summary>
        /// <param name="vm"></param>
        private void LoadDrawing(NestViewModel vm)
        {
            NestMessage nestMessage;
            // When the load fails with a message, the drawing is remembered and the message's Yes
            // button is set to reopen it read-only.
            var execOperation = new NestDataOperationExector(vm.Data, NestData.Operation.Load);
            if (!execOperation.Execute(out nestMessage))
            {
                if (nestMessage != null)
                {
                    _lastDrawing = vm.Data as Drawing;
                    nestMessage.YesAction = LoadDrawingReadOnly;
                    nestMessage.Show();
                }
            }
        }

        private void AddDrawing(NestViewModel parentVm, string parentFullPath)
        {
            try
            {
                // The parent job is checked through lastTreeViewItem, not through parentVm, so a
                // drawing is added only when the last clicked item holds a Job.
                var parent = lastTreeViewItem.DataContext as NestViewModel;
                if (!(parent.Data is Job))
                    return;

                var job = (Job) parent.Data;
                
                // The name is the parent's name plus the next free number. For example, under
                // "Box" with children "Box_1" and "Box_3", the new drawing is "Box_4". It starts
                // with ID 0 and Type 3, and the "N" format gives a 32-hex-digit TempGuid. It is
                // sent to the server only when the name is committed.
                var drawing = new Drawing(0, job.ID, $"{parentVm.Name}_{DrawingIndex(parentVm)}", 3);
                drawing.ParentFullPath = parentFullPath;
                drawing.TempGuid = Guid.NewGuid().ToString("N");
                AddNode(parentVm, drawing);
            }
            catch (Exception e)
            {
                Logger.LogError("addDrawing failed!", e.Message, e);
            }
        }

        /// <summary>
        /// 按照 folderName_xxx格式生成Drawing名称
        /// </summary>
        /// <param name="parentVm"></param>
        /// <returns></returns>
        private int DrawingIndex(NestViewModel parentVm)
        {
            // Finds the highest number N among children named parentName_N and returns N + 1. No
            // children or no matches gives 1. A suffix that is not a number, such as "Box_a", or
            // one too large for an int throws inside the try, so the exception is logged and 1 is
            // returned.
            var index = 1;
            try
            {
                if (parentVm.ViewModels.Count == 0) return index;
                var ids = new List<int>();
                foreach (var nestViewModel in parentVm.ViewModels)
                {
                    var name = nestViewModel.Name;
                    if (name.StartsWith(parentVm.Name + "_"))
                    {
                        var id = Convert.ToInt32(name.Replace(parentVm.Name + "_", ""));
                        ids.Add(id);
                    }
                }

                if (ids.Count > 0)
                {
                    ids.Sort();
                    index = ids[ids.Count - 1] + 1;
                }
            }
            catch (Exception e)
            {
                Logger.LogError("DrawingIndx failed!", "", e);
            }

            return index;
        }

        /// <summary>
        /// 增加一个Job
        /// </summary>
        /// <param name="parentVm"></param>
        private void AddJob(NestViewModel parentVm)
        {
            try
            {
                // Works like AddDrawing: the parent must be the Job held by lastTreeViewItem. The
                // new order (type 1) is built with the parent job's ID, and its number comes from
                // DrawingIndex.
                var parent = lastTreeViewItem.DataContext as NestViewModel;
                if (!(parent.Data is Job))
                    return;

                var job = (Job)parent.Data;
                var name = "新订单_" + DrawingIndex(parentVm);
                var newJob = new Job(0, job.ID, name, type: 1);
                newJob.Title = name;
                AddNode(parentVm, newJob);
            }
            catch (Exception e)
            {
                Logger.LogError("addJob failed!", e.Message, e);
            }
        }

        /// <summary>
        /// 增加一个文件夹
        /// </summary>
        /// <param name="parentVm"></param>
        private void AddFolder(NestViewModel parentVm)
        {
            try
            {
                var parent = lastTreeViewItem.DataContext as NestViewModel;
                if (!(parent.Data is Job))
                    return;

                var job = (Job) parent.Data;
                // The name ends with a UTC timestamp to the second, so two folders made in the
                // same second get the same name.
                var name = "新文件夹" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                var newJob = new Job(0, job.ID,name, type: 0);
                newJob.Title = name;
                AddNode(parentVm, newJob);
            }
            catch (Exception e)
            {
                Logger.LogError("addFolder failed!", e.Message, e);
            }
        }

        private void AddRootFolder()
        {
            // Ignored while a load is running. The folder is built with -1 in place of a parent ID
            // and inserted at the top level through AddNode(null).
            if (nestViewModelTree.IsLoading)
                return;

            var name = "新文件夹" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            var folder = new Job(0, -1, name, type: 0);
            folder.Title = name;
            AddNode(null, folder);
        }

        /// <summary>
        /// Temporary IDs for new nodes count down from 10000, so the first is 9999 and the next
        /// 9998. A job node takes the server's ID after a successful save.
        /// </summary>
        private int newNodeID = 10000;
        /// <summary>
        /// 新增节点
        /// </summary>
        /// <param name="parentVm"></param>
        /// <param name="nestData"></param>
        private void AddNode(NestViewModel parentVm, NestData nestData)
        {
            if (lastTreeViewItem != null)
            {
                // Expanding the last item and forcing a layout generates its child containers, so
                // FindNodeByViewModel can locate the new child's TreeViewItem.
                lastTreeViewItem.IsExpanded = true;
                lastTreeViewItem.IsSelected = false;

                if (lastTreeViewItem.ItemContainerGenerator.Status != GeneratorStatus.ContainersGenerated)
                {
                    //recursion all alone to refresh
                    lastTreeViewItem.UpdateLayout();
                }
            }


            // A root node goes at the top of the tree. A child goes first among its parent's
            // children, and only under a Job, otherwise nothing is added.
            newNodeID = newNodeID - 1;
            NestViewModel nestViewModel;
            if (parentVm == null)
            {
                nestViewModel = new NestViewModel(newNodeID, nestData.Name, nestData);
                nestViewModelTree.Insert(0, nestViewModel);
            }
            else
            {
                if (!(parentVm.Data is Job))
                    return;

                nestViewModel = new NestViewModel(newNodeID, nestData.Name, nestData, parentVm.Data.ID);
                parentVm.ViewModels.Insert(0, nestViewModel);
            }

            // Also added to the flat ViewModels list that OnItemClick and Delete use.
            nestViewModelTree.ViewModels.Add(nestViewModel);

            // A new node starts in edit mode and marked as new, which makes SaveNestViewModel send
            // a New operation when the name is committed.
            nestViewModel.IsEditing = true;
            nestViewModel.IsSelected = true;
            nestViewModel.IsNew = true;
            // lastTreeViewItem moves to the new node's container when one is found. A job node
            // becomes the selected job and receives focus.
            lastTreeViewItem = FindNodeByViewModel(nestViewModel, lastTreeViewItem);

            if (lastTreeViewItem != null)
            {
                var currentNestViewModel = lastTreeViewItem.DataContext as NestViewModel;

                if (currentNestViewModel != null && currentNestViewModel.Data is Job)
                {
                    LanvaRixPluginApplication.LastSelectedJob = currentNestViewModel;
                }

                lastTreeViewItem.Focus();
            }

        }

        /// <summary>
        /// 获取当前的nameTbx
        /// </summary>
        /// <returns></returns>
        private TextBox GetLastTextBox()
        {
            if (lastTreeViewItem == null) return null;

            TextBox resultTextbox = null;
            // PART_Header is the TreeViewItem template part that holds the node content. The
            // IsVisibleChanged handler is taken off first, so the TextBox holds it once.
            var header = lastTreeViewItem.Template.FindName("PART_Header", lastTreeViewItem) as ContentPresenter;
            if (header != null)
            {
                // Returns null when there is no last item or its header is not found.
                // NameBoxVisibleChanged focuses the box each time it becomes visible.
                resultTextbox = header.ContentTemplate.FindName("NodeNameTbx", header) as TextBox;

                resultTextbox.IsVisibleChanged -= NameBoxVisibleChanged;
                resultTextbox.IsVisibleChanged += NameBoxVisibleChanged;
            }

            return resultTextbox;
        }
        private void SearchTbxOnKeyDown(Object sender, KeyEventArgs e)
        {
            // Enter cancels the pending timer and searches at once with a full rebuild. The timer
            // is stopped even before the panel is initialised.
            if (e.Key == Key.Return)
            {
                StopTimer();
                if (!hasPanelInit) return;

                searchKey = nameSearcher.Text;

                LoadData(false);
            }
        }

        private void NodeNameTbxOnKeyDown(Object sender, KeyEventArgs e)
        {
            // Enter commits the trimmed name of a node in edit mode. An empty name shows a warning
            // and leaves the node in edit mode.
            if (e.Key == Key.Return)
            {
                lastTextBox = sender as TextBox;
                if (lastTextBox != null)
                {
                    var nestViewModel = lastTextBox.DataContext as NestViewModel;
                    if (nestViewModel.IsEditing)
                    {
                        var text = lastTextBox.Text.Trim();
                        if (string.IsNullOrEmpty(text))
                        {
                            NortevanNotification.ShowWarning("不能输入空值！");
                            return;
                        }
                        nestViewModel.Name = text;
                        SaveNestViewModel(nestViewModel);
                    }
                }
            }

            // When the key state matches the current state of numpad minus, the selection is
            // replaced by "-" and the caret moves to the end of the whole text. For example, "ABC"
            // with the caret at 1 and no selection becomes "A-BC" with the caret at 4.
            if (e.KeyStates == Keyboard.GetKeyStates(Key.Subtract))
            {
                lastTextBox = sender as TextBox;
                var cursorStart = lastTextBox.SelectionStart;
                var selectLen = lastTextBox.SelectionLength;
                var temp = lastTextBox.Text.Remove(cursorStart, selectLen);
                lastTextBox.Text = temp.Insert(cursorStart, "-");
                lastTextBox.SelectionStart = lastTextBox.Text.Length;
                e.Handled = true;
            }
        }

        /// <summary>
        /// 保存文件集
        /// </summary>
        /// <param name="nvm"></param>
        private void SaveNestViewModel(NestViewModel nvm)
        {
            // IsEditing is cleared first, so a second commit path (Enter followed by LostFocus or
            // a panel click) returns here without saving again.
            if (!nvm.IsEditing)
                return;

            nvm.IsEditing = false;
            NestMessage msg;

            NestDataOperationExector nestDataOperation = null;
            // A rename that fails gives the node back its saved name, so the same name can be tried again.
            var savedName = nvm.Data.Name;
            // A new node sends New. An existing node sends Rename only when its name changed;
            // otherwise nothing is sent.
            if (nvm.IsNew)
            {
                nvm.Data.Name = nvm.Name;
                nestDataOperation = new NestDataOperationExector(nvm.Data, NestData.Operation.New);
            }
            else if (nvm.Name != nvm.Data.Name)
            {
                nvm.Data.Name = nvm.Name;
                nestDataOperation = new NestDataOperationExector(nvm.Data, NestData.Operation.Rename);
            }

            if (nestDataOperation == null)
                return;

            var success = nestDataOperation.Execute(out msg);

            if (success)
            {
                // On success, a job is added to the tree's job list and the node takes the ID the
                // data now holds.
                if (nvm.Data is Job)
                {
                    nestViewModelTree.jobs.Add(nvm.Data as Job);
                    nvm.ID = nvm.Data.ID;
                }

                NestMessage.MakeNotifactionText(nvm.IsNew ? "创建成功！" : "更新成功！", NestMessage.MessageStatus.Success)
                    .Show();
            }
            else
            {
                // For example, renaming "A" to "B" and failing puts "A" back on both the data and
                // the node. A new node that fails keeps the typed name.
                if (!nvm.IsNew)
                {
                    nvm.Data.Name = savedName;
                    nvm.Name = savedName;
                }
                if (msg != null)
                {
                    msg.Title = nvm.IsNew ? "创建失败！" : "更新失败！";
                    msg.Show();
                }
            }
        }

        /// <summary>
        /// 删除NestViewModel节点
        /// </summary>
        /// <param name="vm"></param>
        private void Delete(NestViewModel vm)
        {
            // The node leaves both the tree and the flat ViewModels list only after the server
            // delete succeeds. A failure shows the message titled "delete failed".
            NestMessage msg;
            var nestDataOperation = new NestDataOperationExector(vm.Data, NestData.Operation.Delete);
            var success = nestDataOperation.Execute(out msg);

            if (success)
            {
                nestViewModelTree.RemoveNode(vm);
                nestViewModelTree.ViewModels.Remove(vm);

                NestMessage.MakeNotifactionText("删除成功！", NestMessage.MessageStatus.Success).Show();
            }
            else
            {
                if (msg != null)
                {
                    msg.Title = "删除失败！";
                    msg.Show();
                }
            }
        }

        private TreeViewItem FindNodeByViewModel(NestViewModel vm, TreeViewItem parentItem)
        {
            // Looks for a top-level container first, then one inside parentItem. Returns null when
            // neither holds the view model.
            var currentItem = JobsTrv.ItemContainerGenerator.ContainerFromItem(vm) as TreeViewItem;

            if (currentItem == null)
            {
                currentItem = parentItem.ItemContainerGenerator.ContainerFromItem(vm) as TreeViewItem;
            }

            return currentItem;
        }


        /// <summary>
        /// Nest数据节点重命名
        /// </summary>
        /// <param name="vm"></param>
        private void Rename(NestViewModel vm)
        {
            NestMessage msg;
            var nestDataOperation = new NestDataOperationExector(vm.Data, NestData.Operation.BeforeRename);
            // The BeforeRename check must pass before editing starts. A failure that returns no
            // message also enters edit mode. The text of lastTextBox, which a right-click sets, is
            // then selected in full.
            if (!nestDataOperation.Execute(out msg) && msg != null)
            {
                msg.Show();
            }
            else
            {
                vm.IsEditing = true;
                vm.IsNew = false;
                if (lastTextBox != null) lastTextBox.Select(0, lastTextBox.Text.Length);
            }
        }

        private void PreviewDrawing(NestViewModel vm)
        {
            // Opens a modeless detail window. The data is cast with "as", so a node that is not a
            // drawing passes null.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(new DrawingDetail(vm.Data as Drawing));
        }

        private void NodeNameTbxOnLostFocus(Object sender, EventArgs e)
        {
            var textBox = sender as TextBox;
            // The empty check uses the trimmed text. A non-empty name is committed through
            // SaveNestViewModel, which does nothing unless the node is still in edit mode.
            if (string.IsNullOrEmpty(textBox.Text.Trim()))
            {
                NortevanNotification.ShowWarning("不能输入空值！");
            }
            else
            {
                var nestViewModel = textBox.DataContext as NestViewModel;
                nestViewModel.Name = textBox.Text;
                SaveNestViewModel(nestViewModel);
            }
        }

        private void NodeNameTbxOnFocus(Object sender, EventArgs e)
        {
            var textBox = sender as TextBox;
            // Selects all text on focus, so typing replaces the whole name.
            textBox.SelectAll();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            //textbox 点击其他地方失去input焦点
            if (lastTextBox != null)
            {
                // A click elsewhere in the panel commits the node last edited, with the same
                // empty-name rule as Enter.
                var nestViewModel = lastTextBox.DataContext as NestViewModel;
                if (nestViewModel.IsEditing)
                {
                    var text = lastTextBox.Text.Trim();
                    if (string.IsNullOrEmpty(text))
                    {
                        NortevanNotification.ShowWarning("不能输入空值！");
                        return;
                    }
                    nestViewModel.Name = text;
                    SaveNestViewModel(nestViewModel);
                }
            }
        }

        /// <summary>
        /// Node节点右击事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NodeMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Walks up from the clicked element to its TreeViewItem, so the menu handlers get the
            // right node and name box before the context menu runs.
            lastTreeViewItem = VisualUpwardSearch<TreeViewItem>(e.OriginalSource as DependencyObject) as TreeViewItem;
            if (lastTreeViewItem == null)
                return;

            lastTextBox = GetLastTextBox();

            //增加标记选中Job
            var nestViewModel = lastTreeViewItem.DataContext as NestViewModel;
            if (nestViewModel.Data is Job)
            {
                LanvaRixPluginApplication.LastSelectedJob = nestViewModel;
            }
        }

        private void NameBoxVisibleChanged(Object sender, DependencyPropertyChangedEventArgs e)
        {
            // Focuses the name box whenever it becomes visible.
            var isVisible = (bool)e.NewValue;
            if (isVisible == true)
            {
                var tb = sender as TextBox;
                tb.Focus();
            }
        }

        private static DependencyObject VisualUpwardSearch<T>(DependencyObject source)
        {
            // The test is an exact type match, so a subclass of T is passed over. It returns null
            // if the walk reaches the root.
            while (source != null && source.GetType() != typeof(T))
                source = VisualTreeHelper.GetParent(source);

            return source;
        }

        public static string GetDrawingRealPath(Drawing drawing)
        {
            // Builds a path of job names, root first, each followed by a backslash. For example,
            // with job 5 "Sub" under job 2 "Root", a drawing in job 5 gives "Root\Sub\". The path
            // is built from the jobs of the last load, so an unknown job gives an empty string.
            var jobNames = TraceJobs(new List<string>(),drawing.JobID);
            jobNames.Reverse();
            var sb = new StringBuilder();
            foreach (var jobName in jobNames)
            {
                sb.Append(jobName);
                sb.Append("\\");
            }

            return sb.ToString();
        }
        private static List<string> TraceJobs(List<string> jobNames, int id)
        {
            Job job = null;

            // A linear scan in which the last match wins. The walk adds each job's name and then
            // moves to its ParentID. It stops when no job has the ID or when the ID is -1. For
            // example, 5 adds "Sub" and goes to 2, 2 adds "Root" and goes to -1, and -1 finds no
            // job and returns.
            foreach (var job1 in jobs)
            {
                if (job1.ID == id)
                {
                    job = job1;
                }
            }

            if (job == null) return jobNames;
            jobNames.Add(job.Name);

            var parentID = job.ParentID;

            if (id == -1)
            {
                return jobNames;
            }
            return TraceJobs(jobNames,parentID);
        }
    }
}
