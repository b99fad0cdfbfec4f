/*
 * Keeps the job tree in two structures: a static flat list of every node view model, searched by
 * ID and ParentID, and an observable collection of top-level nodes whose children sit in each
 * node's ViewModels. Refresh diffs a fresh job list against the stored one by ID. It applies
 * additions, deletions, renames and parent moves to both structures, and only then stores the new
 * list. Next it re-fetches drawings for each expanded job and diffs them by AnyGuid. Because the
 * flat list is static, all instances share it, and Clear or Dispose on one affects all of them.
 */
using LanvaRix.CAD.Model;
using LanvaRix.CAD.Utils;
using ObroNex.utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LanvaRix.CAD.Model
{
    public class NestViewModelTree
    {
        /// <summary>
        /// Replaced by the constructor and by the Jobs setter; every lookup in this class searches
        /// it.
        /// </summary>
        private static List<NestViewModel> vms;
        public bool IsLoading { get; set; }
        /// <summary>
        /// Holds top-level nodes only. RemoveNode treats a node missing here as a child of its
        /// parent, and the duplicate checks read each item's Data as a Job.
        /// </summary>
        private ObservableCollection<NestViewModel> observableViewModels = new ObservableCollection<NestViewModel>();

        private List<Job> _jobs;
        public NestViewModelTree(List<Job> jobs = null)
        {
            this.jobs = jobs;
            vms = JobViewModel.ConvertFromJobs(jobs);
        }

        public List<NestViewModel> ViewModels { get { return vms; } }     
        /// <summary>
        /// Looks the node up by data ID, so the ID must exist in the flat list.
        /// </summary>
        public string FullPathOfNode(int ID)
        {
            return FullPathOfNode(Find(ID),"");
        }

        /// <summary>
        /// Prepends a backslash and the name of each Job node while walking up to ParentID -1;
        /// drawing nodes add nothing. For drawing D in job B under root job A, the result is \A\B.
        /// Every ParentID other than -1 must resolve in the flat list.
        /// </summary>
        public string FullPathOfNode(NestViewModel nvm, string path = "")
        {
            if (nvm.Data is Job)
            {
                path = path.Insert(0, $@"\{nvm.Name}");
            }
            if (nvm.ParentID == -1)
            {
                return path;
            }
            return FullPathOfNode(FindParent(nvm), path);
        }

        /// <summary>
        /// Never returns null: a missing list is replaced by an empty one on first read, so the
        /// diff methods always get a list.
        /// </summary>
        public List<Job> jobs 
        { 
            get { 
                if(_jobs == null) _jobs=new List<Job>();
                return _jobs; 
            } 
            set { 
                _jobs = value;
            } 
        }
        /// <summary>
        /// Write-only. It rebuilds the flat list but leaves the top-level collection untouched.
        /// </summary>
        public List<Job> Jobs
        {
            set
            {
                jobs = value;
                vms = JobViewModel.ConvertFromJobs(jobs);
            }
        }
      

        
        /// <summary>
        /// Adds each reorganized node whose data ID is not already in the collection, so repeated
        /// calls do not duplicate nodes. Each call returns the same collection instance.
        /// </summary>
        public ObservableCollection<NestViewModel> Collected()
        {
           List<NestViewModel> sortedVms=NestViewModel.ReorganizedAsTreeNodes(ViewModels);
            foreach(NestViewModel vm in sortedVms)
            {
                if(!DataLoaded(vm))
                {
                    observableViewModels.Add(vm);
                }
            }
            return observableViewModels;
        }

        /// <summary>
        /// Order matters. The four diffs compare against the old jobs list, and RemoveNestViewModel
        /// reads each job's old parent from it, so jobs is replaced only afterwards. Drawings are
        /// refreshed last, against the updated tree.
        /// </summary>
        public void Refresh(List<Job> newJobs)
        {
            NotifyJobsChanged(AddedJobs(newJobs), NestData.Operation.New);
            NotifyJobsChanged(DeletedJobs(newJobs), NestData.Operation.Delete);
            NotifyJobsChanged(RenamedJobs(newJobs), NestData.Operation.Rename);
            NotifyJobsChanged(RemovedJobs(newJobs), NestData.Operation.Remove);

            jobs = newJobs;
            NotifyDrawingChanged();
        }

        /// <summary>
        /// Returns old jobs whose ID is absent from the new list. With old IDs 1, 2, 3 and new IDs
        /// 2, 3, 4, this gives job 1, and AddedJobs gives job 4. An empty new list marks every old
        /// job deleted; an empty old list yields null.
        /// </summary>
        private List<Job> DeletedJobs(List<Job> newJobs)
        {
            
            if (CollectoinUtil.IsEmpty<Job>(jobs)) return null;
            List< Job > resultJobs = null;
            if (CollectoinUtil.IsEmpty< Job>(newJobs)) {
                resultJobs = jobs;
            }
            else
            {
                resultJobs = jobs.Where(x => !newJobs.Select(a => a.ID).Contains(x.ID)).ToList();
            }
            return resultJobs;
        }
        /// <summary>
        /// Mirrors DeletedJobs: an empty new list yields null, and an empty old list makes every
        /// new job an addition.
        /// </summary>
        private List<Job> AddedJobs(List<Job> newJobs)
        {

            if (CollectoinUtil.IsEmpty<Job>(newJobs)) return null;
            List<Job> resultJobs = null;
            if (CollectoinUtil.IsEmpty<Job>(jobs))
            {
                resultJobs = newJobs;
            }
            else
            {
                resultJobs = newJobs.Where(x => !jobs.Select(a => a.ID).Contains(x.ID)).ToList();
            }
            return resultJobs;
        }

        /// <summary>
        /// A job counts as moved when its ID exists in the old list with a different ParentID. The
        /// new versions are returned, carrying the new parent.
        /// </summary>
        private List<Job> RemovedJobs( List<Job> newJobs)
        {
            if (CollectoinUtil.IsEmpty<Job>(jobs)||CollectoinUtil.IsEmpty<Job>(newJobs)) return null;
            if (jobs.Count == 0 || newJobs.Count == 0) return null;

            return newJobs.Where(x => jobs.Exists(a=>a.ID==x.ID && a.ParentID!=x.ParentID)).ToList();
        }
        /// <summary>
        /// Returns the new versions of jobs whose ID is known but whose Name differs.
        /// </summary>
        private List<Job> RenamedJobs(List<Job> newJobs)
        {
            if (CollectoinUtil.IsEmpty<Job>(jobs) || CollectoinUtil.IsEmpty<Job>(newJobs)) return null;

            return newJobs.Where(x => jobs.Exists(a => a.ID == x.ID && a.Name != x.Name)).ToList();
        }

        /// <summary>
        /// Makes one server request per expanded job; collapsed jobs are not refreshed.
        /// </summary>
        private void NotifyDrawingChanged()
        {
            List<NestViewModel> expandedJobs = GetExpandedJob();
            if (expandedJobs.Count == 0) return;
            foreach(NestViewModel job in expandedJobs)
            {
                NotifyDrawingViewModelChanged(job);
            }
        }
        /// <summary>
        /// Diffs the node's current Drawing children against a fresh server list by AnyGuid, then
        /// applies additions, removals, renames and status changes in that order. Each added
        /// drawing is inserted at index 0, so a batch ends up reversed: adding X and then Y leaves
        /// Y above X at the top.
        /// </summary>
        private void NotifyDrawingViewModelChanged(NestViewModel nvm)
        {
            List<Drawing> originDrawings = new List<Drawing>();
            if (nvm.ViewModels.Count > 0)
            {
                foreach (NestViewModel item in nvm.ViewModels)
                {
                    if (item.Data is Drawing)
                    {
                        originDrawings.Add(item.Data as Drawing);
                    }
                }
            }
            Job job = nvm.Data as Job;
            // A failed request returns null: the drawings shown stay as they are.
            List<Drawing> drawings = Drawing.GetDrawingsByJobID(job.ID);
            if (drawings == null) return;
           
            var addedDrawings = AddedDrawings(originDrawings,drawings);
            if (addedDrawings != null && addedDrawings.Count > 0)
            {
                foreach (Drawing drawing in addedDrawings)
                {
                    nvm.AddDrawing(0,drawing);
                }
            }
            var deleteDrawings = DeletedDrawings(originDrawings,drawings);
            if (deleteDrawings != null && deleteDrawings.Count > 0)
            {
                foreach (Drawing drawing in deleteDrawings)
                {
                    nvm.RemoveDrawing(drawing.AnyGuid);
                }
            }
            var renamedDrawings = RenamedDrawings(originDrawings, drawings);
            if (renamedDrawings != null && renamedDrawings.Count > 0)
            {
                foreach (Drawing drawing in renamedDrawings)
                {
                    nvm.RenameDrawing(drawing.AnyGuid, drawing.Name);
                }
            }
            var handledDrawings = HandledDrawings(originDrawings, drawings);
            if (handledDrawings != null && handledDrawings.Count > 0)
            {
                foreach (Drawing drawing in handledDrawings)
                {
                    nvm.UpdateDrawingStatus(drawing.AnyGuid,drawing.HandleStatus);
                }
            }
        }
        /// <summary>
        /// With no current drawings, every fetched drawing is new; with none fetched, the result is
        /// null.
        /// </summary>
        private List<Drawing> AddedDrawings(List<Drawing> oldDrawings, List<Drawing> newDrawings)
        {
            if (newDrawings.Count == 0) return null;
            List<Drawing> resultDrawings = null;
            if (oldDrawings.Count ==0 )
            {
                resultDrawings = newDrawings;
            }
            else
            {
                resultDrawings = newDrawings.Where(x => !oldDrawings.Select(a => a.AnyGuid).Contains(x.AnyGuid)).ToList();
            }
            return resultDrawings;
        }
        /// <summary>
        /// With none fetched, every current drawing is removed.
        /// </summary>
        private List<Drawing> DeletedDrawings(List<Drawing> oldDrawings, List<Drawing>newDrawings)
        {

            if (oldDrawings.Count == 0) return null;
            List<Drawing> resultDrawings = null;
            if (newDrawings.Count == 0)
            {
                resultDrawings = oldDrawings;
            }
            else
            {
                resultDrawings = oldDrawings.Where(x => !newDrawings.Select(a => a.AnyGuid).Contains(x.AnyGuid)).ToList();
            }
            return resultDrawings;
        }
        /// <summary>
        /// Matching is by AnyGuid, so a drawing whose key changed from a TempGuid to a Guid shows
        /// up as one removal and one addition, not as a rename.
        /// </summary>
        private List<Drawing> RenamedDrawings( List<Drawing> oldDrawings,  List<Drawing> newDrawings)
        {
            if (oldDrawings.Count == 0 || newDrawings.Count == 0) return null;

            return newDrawings.Where(x => oldDrawings.Exists(a => a.AnyGuid == x.AnyGuid && a.Name != x.Name)).ToList();
        }

        /// <summary>
        /// Returns drawings whose HandleStatus differs from the displayed one; their new status is
        /// pushed to the node.
        /// </summary>
        private List<Drawing> HandledDrawings(List<Drawing> oldDrawings, List<Drawing> newDrawings)
        {
            if (oldDrawings.Count == 0 || newDrawings.Count == 0) return null;

            return newDrawings.Where(x => oldDrawings.Exists(a => a.AnyGuid == x.AnyGuid && a.HandleStatus != x.HandleStatus)).ToList();
        }

        /// <summary>
        /// A node qualifies only when its data is a Job of Type 1 that is marked expanded.
        /// </summary>
        private List<NestViewModel> GetExpandedJob()
        {
            List<NestViewModel> expandedJobs = new List<NestViewModel>();
            foreach (NestViewModel vm in ViewModels) {
                if (vm.Data is Job && vm.Data.Type == 1 && (vm.Data as Job).IsExpanded)
                {
                    expandedJobs.Add(vm);
                }
            }
            return expandedJobs;
        }

        /// <summary>
        /// Jobs with ParentID -1 go to the root handlers and all others to the child handlers.
        /// Rename and move use the same handlers in both cases.
        /// </summary>
        private void NotifyJobsChanged( List<Job> jobs, NestData.Operation operation)
        {
            if (jobs == null || jobs.Count == 0) return;
            foreach (Job job in jobs)
            {
                if (job.ParentID == -1) NotifyRootViewModelChanged(job, operation);
                else NotifyChildViewModelChanged(job, operation);
            }
        }

        private bool NotifyRootViewModelChanged(Job job, NestData.Operation operation)
        {
            if (job == null) return false;

            switch (operation)
            {
                case  NestData.Operation.New:
                    return AddRootNestViewModel(job);
                case NestData.Operation.Delete:
                    return DeleteRootNestViewModel(job);
                case NestData.Operation.Rename:
                    return RenameNestViewModel(job);
                case NestData.Operation.Remove:
                    return RemoveNestViewModel(job);
            }
            return false;
           
        }

        private bool NotifyChildViewModelChanged(Job job, NestData.Operation operation)
        {
            if (job == null) return false;

            switch (operation)
            {
                case NestData.Operation.New:
                    return AddChildNestViewModel(job);
                case NestData.Operation.Delete:
                    return DeleteChildNestViewModel(job);
                case NestData.Operation.Rename:
                    return RenameNestViewModel(job);
                case NestData.Operation.Remove:
                    return RemoveNestViewModel(job);
            }
            return false;
        }

        /// <summary>
        /// The node goes into the top-level collection, unless a job with its ID is already there,
        /// and is always appended to the flat list.
        /// </summary>
        private bool AddRootNestViewModel(Job job)
        {
            try
            {
                NestViewModel root = JobViewModel.ConvertFromJob(job);
                AddRootNestViewModel(root);
                ViewModels.Add(root);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("add job failed!", ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// If the ID is not in the flat list, the null node throws inside RemoveRootNestViewModel;
        /// the exception is logged and false is returned.
        /// </summary>
        private bool DeleteRootNestViewModel(Job job)
        {
           
            try
            {
                NestViewModel root = Find(job.ID);
                RemoveRootNestViewModel(root);
                ViewModels.Remove(root);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("delete job failed!", ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// The parent must already be in the flat list. The new node is attached to the parent's
        /// children and appended to the flat list.
        /// </summary>
        private bool AddChildNestViewModel(Job job)
        {
            try
            {
                NestViewModel parent = Find(job.ParentID);
                NestViewModel child = JobViewModel.ConvertFromJob(job);
                parent.ViewModels.Add(child);
                ViewModels.Add(child);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("add job failed!", ex.Message, ex);
                return false;
            }
          
        }

        /// <summary>
        /// Detaches the node from its parent by ID, then drops it from the flat list.
        /// </summary>
        private bool DeleteChildNestViewModel(Job job)
        {
         
            try
            {
                var parent = Find(job.ParentID);
                parent.RemoveChild(job.ID);
                ViewModels.Remove(Find(job.ID));
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("delete job failed!", ex.Message, ex);
                return false;
            }

          
        }
        private bool RenameNestViewModel(Job job)
        {
           
            try
            {
                NestViewModel nvm = Find(job.ID);
                nvm.Name = job.Name;
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("rename job failed!", ex.Message, ex);
                return false;
            }
        }
        /// <summary>
        /// Moves an existing node between parents without rebuilding it. The old parent comes from
        /// the old jobs list and the new one from the incoming job; a parent that Find cannot
        /// resolve, as with ParentID -1, means the top level. For job 7 moving from job 2 to the
        /// root, the node leaves node 2's children and joins the top-level collection, and its data
        /// ParentID is set to -1.
        /// </summary>
        private bool RemoveNestViewModel(Job job)
        {
            try
            {
                Job removebeforeJob = null;
                foreach (Job j in jobs)
                {
                    if (j.ID == job.ID) removebeforeJob = j;
                }
                NestViewModel removeBeforeParent = Find(removebeforeJob.ParentID);
                NestViewModel removeAfterParent = Find(job.ParentID);               
                NestViewModel removedNvm = Find(job.ID);
                if (removedNvm.Data is Job)
                {
                    removedNvm.Data.ParentID = job.ParentID;
                }
                if (removeBeforeParent == null)
                {
                    RemoveRootNestViewModel(removedNvm);
                }
                else {
                    removeBeforeParent.RemoveChild(job.ID);
                }
                if (removeAfterParent == null)
                {
                    AddRootNestViewModel(removedNvm);
                }
                else
                {
                    removeAfterParent.ViewModels.Add(removedNvm);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("remove job failed!", ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Skips the node when a job with the same ID is already present. Every item, and the new
        /// node, must hold Job data.
        /// </summary>
        private void AddRootNestViewModel(NestViewModel nestViewModel)
        {
            if (observableViewModels.Count == 0) observableViewModels.Add(nestViewModel);
            else
            {
                bool exist = false;
                foreach(NestViewModel i in observableViewModels)
                {
                    var jobIn=nestViewModel.Data as Job;
                   var job= i.Data as Job;
                    if(job.ID==jobIn.ID)  exist= true;
                }
                if (!exist)
                {
                    observableViewModels.Add(nestViewModel);
                }
               
            }

        }
        /// <summary>
        /// Non-job nodes are ignored. The item whose job ID matches is removed, whether or not it
        /// is the same instance.
        /// </summary>
        private void RemoveRootNestViewModel(NestViewModel nestViewModel)
        {
            if (!(nestViewModel.Data is Job)) return;
            if (observableViewModels.Count == 0) return;

            NestViewModel removeModel=null;
            foreach (NestViewModel item in observableViewModels)
            {
                var jobR = nestViewModel.Data as Job;
                var job= item.Data as Job;
                if (job.ID == jobR.ID)
                {
                    removeModel = item;
                } 
            }
            if (removeModel != null)
            {
                observableViewModels.Remove(removeModel);
            }
         }

        /// <summary>
        /// Compares the node's data ID with the Job in each top-level item.
        /// </summary>
        private bool DataLoaded(NestViewModel nvm)
        {
            bool result = false;
            foreach (NestViewModel item in observableViewModels)
            {
                Job job = item.Data as Job;
                if (job.ID == nvm.Data.ID) result = true;
            }
            return result;
        }

        /// <summary>
        /// Collects ancestors nearest first, creating the list on the first step. For drawing D in
        /// job B under root A, it returns B then A; for a root node, it returns the passed list
        /// unchanged, which may be null.
        /// </summary>
        public List<NestViewModel> FindChainParentVms(NestViewModel vm, List<NestViewModel> vms)
        {
            if (vm.ParentID == -1)
            {
                return vms;
            }
            else
            {
                if (vms == null) vms = new List<NestViewModel>();

                var parent = FindParent(vm);
                vms.Add(parent);

                return FindChainParentVms(parent, vms);
            }
        }

        /// <summary>
        /// Walks depth-first, adding each child before its descendants. Nodes of Type 3, the
        /// Drawing default, end the descent, and a Type 3 start returns the passed list unchanged,
        /// which may be null.
        /// </summary>
        public List<NestViewModel> FindChainChildVms(NestViewModel vm, List<NestViewModel> vms)
        {

            if (vm.Data.Type == 3)
            {
                return vms;
            }
            else
            {
                if (vms == null) vms = new List<NestViewModel>();

                var children = FindChildren(vm);

                foreach (var item in children)
                {                   
                    vms.Add(item);
                    vms = FindChainChildVms(item, vms);
                }
                return vms;
            }
        }

        /// <summary>
        /// The node leaves the tree only after its data's Delete succeeds; for a Drawing, that
        /// means a local-only drawing or a successful server response. The flat list keeps the
        /// node.
        /// </summary>
        public bool Delete(NestViewModel vm,out string message)
        {
            if (vm.Data.Delete(out message))
            {
                RemoveNode(vm);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Tries the top-level collection first, then the parent's children; the flat list is not
        /// changed.
        /// </summary>
        public void RemoveNode(NestViewModel vm)
        {
            if (observableViewModels.IndexOf(vm) != -1)
            {
                observableViewModels.Remove(vm);
            }
            else
            {
                var parent = FindParent(vm);
                if (parent != null && parent.ViewModels.Count > 0) parent.ViewModels.Remove(vm);
            }
        }

        public void Add( NestViewModel vm)
        {
            observableViewModels.Add(vm);
        }
        public void Insert(int index, NestViewModel vm)
        {
            observableViewModels.Insert(index, vm);
        }

        /// <summary>
        /// Returns the first Job or Drawing node with that data ID, or null. Jobs and drawings are
        /// searched together, so the order of the flat list decides any clash of IDs.
        /// </summary>
        private NestViewModel Find( int ID)
        {
            foreach (var vm in vms)
            {
                if ((vm.Data is Job || vm.Data is Drawing) && vm.Data.ID == ID)
                {
                    return vm;
                }
            }
            return null;
        }
        /// <summary>
        /// Job nodes are matched on their data ID and other nodes on the view model's own ID. It
        /// returns null when nothing matches ParentID.
        /// </summary>
        private NestViewModel FindParent(NestViewModel vm)
        {
            foreach (var vmodel in vms)
            {
                int id=0;
                if (vmodel.Data is Job)
                {
                    id = vmodel.Data.ID;
                }
                else
                {
                    id = vmodel.ID;
                }
                if (id == vm.ParentID)
                {
                    return vmodel;
                }
            }
            return null;
        }
        /// <summary>
        /// Matches children against the view model's own ID, not its data ID.
        /// </summary>
        private List<NestViewModel> FindChildren(NestViewModel vm)
        {
            List<NestViewModel> children = new List<NestViewModel>();
            foreach (var item in vms)
            {
               if(item.ParentID==vm.ID)
                {
                    children.Add(item);
                }
            }
            return children;
        }

        /// <summary>
        /// Clears the shared flat list, so other instances see it emptied too.
        /// </summary>
        public void Clear()
        {
            if (vms != null) vms.Clear();
            if (jobs != null) jobs.Clear();
            observableViewModels.Clear();
        }

        /// <summary>
        /// Afterwards this instance has no top-level collection, and the shared list returns only
        /// when a constructor or the Jobs setter runs.
        /// </summary>
        public void Dispose()
        {
            Clear();
            vms = null;
            observableViewModels = null;
        }
    }
}
