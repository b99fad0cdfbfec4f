/*
 * Keeps one AutoCAD palette set for the whole process and hands it out through Default, along with
 * a list of the WPF controls added to it. The list's order matches the palette's tab order, which
 * lets Remove and Clear turn a control into the palette index that the palette set expects. The
 * static constructor builds the set and shows it once. The first read of Default then hides it and
 * docks it on the right, and Show makes it visible again.
 */
using Autodesk.AutoCAD.Windows;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Controls;

namespace LanvaRix.CAD.Component
{
    internal class LanvaRixPaletteSet
    {

        private static readonly PaletteSet _paletteSet;
        private static readonly LanvaRixPaletteSet _lanvaRixPaletteSet;

        private bool _hasInit;

        private readonly List<UserControl> _controls = new List<UserControl>();

        static LanvaRixPaletteSet() {
            _lanvaRixPaletteSet = new LanvaRixPaletteSet();
            // The caption includes the executing assembly's version number, so the title changes
            // with each build version.
            _paletteSet = new PaletteSet(string.Format("云排样({0})", Assembly.GetExecutingAssembly().GetName().Version.ToString()));

            _paletteSet.Icon = Icon.FromHandle(ObroNex.Properties.Resources.logo.GetHicon());
            _paletteSet.MinimumSize = new Size(480, 700);
            _paletteSet.SizeChanged += PaletteSetSizeChanged;
            _paletteSet.Visible = true;
        }

        private static void PaletteSetSizeChanged(object sender, PaletteSetSizeEventArgs e)
        {

        }

        public static LanvaRixPaletteSet Default{
            get {
                // This runs only once: after the flag is set, later reads return the instance
                // without hiding or re-docking the palette.
                if (!_lanvaRixPaletteSet._hasInit)
                {
                    _lanvaRixPaletteSet._hasInit = true;
                    _paletteSet.Visible = false;
                    _lanvaRixPaletteSet.Dock = DockSides.Right;
                }
                return _lanvaRixPaletteSet;
            }
        }

        private LanvaRixPaletteSet(){}



        public PaletteSet PaletteSet { get { return _paletteSet; } }

        public void Show() { 
            _paletteSet.Visible = true;
        }

        public int Count { get { return _paletteSet.Count; } }

        public bool IsShowing { get { return _paletteSet.Visible; } }

        public string Title { set { _paletteSet.Text = value; } }

        /// <summary>
        /// Each assignment adds another handler, and earlier handlers stay subscribed.
        /// </summary>
        public PaletteSetStateEventHandler StateChanged { set { _paletteSet.StateChanged += value; } }

        public DockSides Dock { set { _paletteSet.Dock = value; } }

        public Size MinimumSize { set { _paletteSet.MinimumSize = value; } }

        public Icon Icon { set { _paletteSet.Icon = value; } }

        public Size Size { get { return _paletteSet.Size; }  set {_paletteSet.SetSize(value);} }
        

        public System.Windows.Size DeviceIndependentSize  { get { return _paletteSet.DeviceIndependentSize; } }

        public void Clear()
        {
            if (_controls.Count < 0) return;
            // Removing from the last index downward means each remaining tab keeps the same index
            // until it is removed.
            for (int i = _controls.Count - 1; i >= 0; i--)
            {
                _paletteSet.Remove(i);
            }
            _controls.Clear();
        }

        public void Remove(UserControl control) {
            if (_controls.Count < 0) return;
            int index = _controls.IndexOf(control);
            if (index < 0) return;
            _paletteSet.Remove(index);
            _controls.Remove(control);
        }

        public void Add(string name, UserControl control)
        {
            if (_controls.IndexOf(control) < 0)
            {
                _controls.Add(control);
                _paletteSet.AddVisual(name, control, true);
            }

            // Activation runs whether or not the control was new, so adding a control that is
            // already present brings its tab to the front.
            _paletteSet.Activate(_controls.IndexOf(control));
        }
    }
}
