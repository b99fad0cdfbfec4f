using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace LanvaRix.CAD.Model
{
    /// <summary>
    /// One node of the jobs tree: a job or a drawing, with its child nodes. The node's parent is its data's
    /// parent, so patching a moved job's ParentID moves the node's parent lookups too.
    /// </summary>
    public class NestViewModel : INotifyPropertyChanged
    {
        private string _name;
        private bool _isEditing;
        private bool _isSelected;

        public NestViewModel(int id, string name, NestData data, int parentID = -1)
        {
            ID = id;
            _name = name;
            Data = data;
            ParentID = parentID;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public int ID { get; set; }

        public NestData Data { get; set; }

        public int ParentID
        {
            get { return Data.ParentID; }
            set { Data.ParentID = value; }
        }

        public int DataType { get { return Data.Type; } }

        public ObservableCollection<NestViewModel> ViewModels { get; } = new ObservableCollection<NestViewModel>();

        /// <summary>
        /// Saving a new node creates it on the server; any other save is a rename.
        /// </summary>
        public bool IsNew { get; set; }

        public string Name
        {
            get { return _name; }
            set { _name = value; OnPropertyChanged(nameof(Name)); }
        }

        public bool IsEditing
        {
            get { return _isEditing; }
            set { _isEditing = value; OnPropertyChanged(nameof(IsEditing)); }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }

        /// <summary>
        /// A drawing read from the server carries its name only as drawing_name, so the node gives the NestData
        /// name the same value, as the handlers read that one.
        /// </summary>
        public void AddDrawing(int index, Drawing drawing)
        {
            ((NestData)drawing).Name = drawing.Name;
            ViewModels.Insert(index, new NestViewModel(drawing.ID, drawing.Name, drawing, Data.ID));
        }

        public void RemoveDrawing(string anyGuid)
        {
            var node = ViewModels.FirstOrDefault(vm => vm.Data is Drawing && (vm.Data as Drawing).AnyGuid == anyGuid);
            if (node != null) ViewModels.Remove(node);
        }

        public void UpdateDrawingStatus(string anyGuid, int status)
        {
            foreach (var vm in ViewModels.Where(vm => vm.Data is Drawing && (vm.Data as Drawing).AnyGuid == anyGuid))
            {
                (vm.Data as Drawing).HandleStatus = status;
            }
        }

        /// <summary>
        /// The node, its drawing and the NestData name all take the name the server gives.
        /// </summary>
        public void RenameDrawing(string anyGuid, string name)
        {
            foreach (var vm in ViewModels.Where(vm => vm.Data is Drawing && (vm.Data as Drawing).AnyGuid == anyGuid))
            {
                (vm.Data as Drawing).Name = name;
                vm.Data.Name = name;
                vm.Name = name;
            }
        }

        public void RemoveChild(int id)
        {
            var node = ViewModels.FirstOrDefault(vm => vm.Data is Job && vm.Data.ID == id);
            if (node != null) ViewModels.Remove(node);
        }

        /// <summary>
        /// Nests each node under the node of its parent job and returns the roots (ParentID -1), in list order. A
        /// node whose parent is not in the list is left out; one already nested is not added twice.
        /// </summary>
        public static List<NestViewModel> ReorganizedAsTreeNodes(List<NestViewModel> vms)
        {
            var roots = new List<NestViewModel>();
            foreach (var vm in vms)
            {
                if (vm.ParentID == -1)
                {
                    roots.Add(vm);
                    continue;
                }
                var parent = vms.FirstOrDefault(p => p.Data is Job && p.Data.ID == vm.ParentID);
                if (parent != null && !parent.ViewModels.Contains(vm)) parent.ViewModels.Add(vm);
            }
            return roots;
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
