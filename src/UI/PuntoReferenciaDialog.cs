/*
 * A modal dialog edits one reference point's label and elevation and writes both back to the
 * active AutoCAD drawing. The constructor builds a fixed layout, applies the current theme colors
 * and selects the label text when the dialog appears. Saving parses the elevation, locks the
 * active document and updates the point through PuntoReferenciaStore.Actualizar inside a
 * transaction. It then commits or aborts, regenerates the drawing and reports the outcome on the
 * command line.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using SelraRix.AutoCAD.Drawing;

namespace SelraRix.AutoCAD.UI;

/// <summary>Diálogo mínimo para editar un punto de referencia: rótulo + cota.</summary>
public class PuntoReferenciaDialog : Form
{
    /// <summary>
    /// The entity to update; the label and elevation passed in are only the initial text, and the
    /// dialog does not read them from the entity.
    /// </summary>
    private readonly ObjectId _id;
    private readonly TextBox _txtRotulo;
    private readonly TextBox _txtCota;
    private readonly Button _btnGuardar;
    private readonly Button _btnCancelar;

    public PuntoReferenciaDialog(ObjectId id, string rotulo, double cota)
    {
        _id = id;
        Text = "Punto de referencia";
        var logo = BrandIcons.LogoIcon();
        if (logo != null) Icon = logo;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(340, 176);
        Font = new Font("Segoe UI", 9f);

        var lblRotulo = new Label
        {
            Text = "Rótulo:",
            Location = new Point(12, 14),
            Size = new Size(100, 20),
            TextAlign = ContentAlignment.MiddleLeft
        };
        _txtRotulo = new TextBox { Text = rotulo, Location = new Point(12, 36), Size = new Size(316, 24), BorderStyle = BorderStyle.FixedSingle };

        var lblCota = new Label
        {
            Text = "Cota:",
            Location = new Point(12, 70),
            Size = new Size(100, 20),
            TextAlign = ContentAlignment.MiddleLeft
        };
        _txtCota = new TextBox
        {
            Text = cota.ToString("0.###", CultureInfo.CurrentCulture),
            Location = new Point(12, 92),
            Size = new Size(316, 24),
            BorderStyle = BorderStyle.FixedSingle
        };

        _btnGuardar = new Button { Text = "Guardar", Size = new Size(90, 30), Location = new Point(140, 130), FlatStyle = FlatStyle.Flat };
        _btnGuardar.Click += BtnGuardar_Click;

        // Only Cancel has a DialogResult; Guardar closes the form from its handler, which lets bad
        // input keep the dialog open.
        _btnCancelar = new Button { Text = "Cancelar", Size = new Size(90, 30), Location = new Point(238, 130), FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };

        Controls.Add(lblRotulo);
        Controls.Add(_txtRotulo);
        Controls.Add(lblCota);
        Controls.Add(_txtCota);
        Controls.Add(_btnGuardar);
        Controls.Add(_btnCancelar);
        // Pressing Enter runs the Guardar click handler, and Escape triggers Cancel.
        AcceptButton = _btnGuardar;
        CancelButton = _btnCancelar;

        var t = Tema.Actual();
        BackColor = t.Bg;
        ForeColor = t.Fg;
        foreach (var l in new[] { lblRotulo, lblCota }) { l.BackColor = t.Bg; l.ForeColor = t.Fg; }
        foreach (var box in new[] { _txtRotulo, _txtCota }) { box.BackColor = t.GridBg; box.ForeColor = t.Fg; }
        _btnGuardar.BackColor = t.Accent;
        _btnGuardar.ForeColor = Color.White;
        _btnGuardar.FlatAppearance.BorderColor = t.Accent;
        _btnCancelar.BackColor = t.BtnBg;
        _btnCancelar.ForeColor = t.Fg;
        _btnCancelar.FlatAppearance.BorderColor = t.Border;

        // Selecting the whole label on show means the first keystroke replaces it.
        Shown += (_, _) => { _txtRotulo.Focus(); _txtRotulo.SelectAll(); };
    }

    private void BtnGuardar_Click(object? sender, EventArgs e)
    {
        // Invalid input keeps the dialog open, with the elevation focused and selected for
        // correction.
        if (!TryLeerCota(_txtCota.Text, out double cota))
        {
            Log("La cota tiene que ser un número.");
            _txtCota.Focus();
            _txtCota.SelectAll();
            return;
        }
        Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // With no active document there is nowhere to save or report, so the dialog just closes.
        if (doc is null)
        {
            Close();
            return;
        }
        try
        {
            // The document lock is needed to change the database from a form event, and it is
            // released before Regen.
            using (doc.LockDocument())
            {
                using Transaction tr = doc.Database.TransactionManager.StartTransaction();
                // A false result means the point no longer exists, so the aborted transaction
                // discards the change.
                if (!PuntoReferenciaStore.Actualizar(tr, _id, _txtRotulo.Text.Trim(), cota))
                {
                    tr.Abort();
                    Log("Ese punto de referencia ya no existe en el dibujo.");
                    Close();
                    return;
                }
                tr.Commit();
            }
            // Regen redraws the edited point, but section views stay stale until Update runs.
            doc.Editor.Regen();
            Log("Punto de referencia actualizado. Usá Update para que se refleje en las vistas de sección.");
        }
        catch (System.Exception ex)
        {
            // Errors are reported, and the dialog still closes afterwards.
            Log("Error al guardar el punto de referencia: " + ex.Message);
        }
        Close();
    }

    // Número tal como se escribe en el resto del plugin (CultureInfo.CurrentCulture); si no parsea,
    // se reintenta con '.' o ','.
    private static bool TryLeerCota(string? texto, out double cota)
    {
        texto = (texto ?? "").Trim();
        if (double.TryParse(texto, NumberStyles.Float, CultureInfo.CurrentCulture, out cota))
            return true;
        // Float style accepts no group separators, so in a comma-decimal culture "3.5" fails the
        // first parse and this fallback reads it as 3.5; in an en-US culture "3,5" becomes "3.5"
        // here.
        return double.TryParse(texto.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out cota);
    }

    /// <summary>
    /// Messages are dropped when no document is active.
    /// </summary>
    private static void Log(string msg) =>
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?
            .Editor.WriteMessage($"\n[🚀 SelraRix] {msg}\n");
}
