// Parte del stand-in de AutoCAD: la paleta (Autodesk.AutoCAD.Windows.PaletteSet). Muestra los controles
// WinForms añadidos en una ventana no modal propia; cerrarla la oculta, como en AutoCAD.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>
    /// Imitates AutoCAD's palette set with one modeless WinForms window that raises StateChanged
    /// only when its visibility changes.
    /// </summary>
    public enum StateEventIndex { Show, Hide }

    public class PaletteSetStateEventArgs : EventArgs
    {
        public PaletteSetStateEventArgs(StateEventIndex estado) { NewState = estado; }
        public StateEventIndex NewState { get; }
    }

    public delegate void PaletteSetStateEventHandler(object sender, PaletteSetStateEventArgs e);

    public class PaletteSet
    {
        private readonly Form _ventana;

        public PaletteSet(string name, Guid toolId)
        {
            _ventana = new Form
            {
                Text = name, ShowInTaskbar = false, Size = new Size(300, 600),
                FormBorderStyle = FormBorderStyle.SizableToolWindow, StartPosition = FormStartPosition.Manual,
            };
            // Cerrar la ventana solo la oculta.
            _ventana.FormClosing += (_, e) =>
            {
                if (e.CloseReason != CloseReason.UserClosing) return;
                e.Cancel = true;
                Visible = false;
            };
        }

        public event PaletteSetStateEventHandler? StateChanged;

        public Size MinimumSize { get => _ventana.MinimumSize; set => _ventana.MinimumSize = value; }

        /// <summary>
        /// This stub ignores the name and docks every control into the same window, unlike AutoCAD,
        /// which adds each as its own named tab.
        /// </summary>
        public void Add(string name, Control control)
        {
            control.Dock = DockStyle.Fill;
            _ventana.Controls.Add(control);
        }

        public bool Visible
        {
            get => _ventana.Visible;
            set
            {
                if (value == _ventana.Visible) return;
                if (value) _ventana.Show(); else _ventana.Hide();
                StateChanged?.Invoke(this, new PaletteSetStateEventArgs(value ? StateEventIndex.Show : StateEventIndex.Hide));
            }
        }
    }
}
