/*
 * Computes horizontal extents for a profile drawing from layout widths and options. The
 * stratigraphic column is centred on x = 0, and the axis sits to its left. The water-table strip,
 * two graphs and a labels band are appended rightwards in that order, each preceded by the
 * spacing. A disabled component collapses to zero width at the current position, so later ones
 * shift left. All values are fixed in the constructor.
 */
using SelraRix.AutoCAD.Models;

namespace SelraRix.AutoCAD.Drawing;

public class LayoutPosiciones
{
    public double XEjeFin { get; }
    public double XEjeIni { get; }
    public double XColEstratIni { get; }
    public double XColEstratFin { get; }
    public double XNFIni { get; }
    public double XNFFin { get; }
    public double XGrafica1Ini { get; }
    public double XGrafica1Fin { get; }
    public double XGrafica2Ini { get; }
    public double XGrafica2Fin { get; }
    public double XLabelsIni { get; }
    public double XLabelsFin { get; }
    public double XTotalIzq { get; }
    public double XTotalDer { get; }
    public bool NFActivo { get; }
    public bool Grafica1Activa { get; }
    public bool Grafica2Activa { get; }
    public bool LabelsActivos { get; }

    public LayoutPosiciones(PerfilLayout L, PerfilOpciones opts)
    {
        double sep = L.EspacioEntreComponentes;
        double mitadCol = L.AnchoColumnaEstratigrafica / 2;

        XColEstratIni = -mitadCol;
        XColEstratFin = mitadCol;

        // Axis positions are set even when DibujarEje is off; only XTotalIzq ignores them. With
        // column width 20, spacing 2 and axis width 5, the column spans -10 to 10 and the axis -17
        // to -12.
        XEjeFin = XColEstratIni - sep;
        XEjeIni = XEjeFin - L.AnchoEje;

        double c = XColEstratFin;

        NFActivo = opts.DibujarNivelFreatico;
        Grafica1Activa = !string.IsNullOrEmpty(opts.CampoGrafica1);
        Grafica2Activa = !string.IsNullOrEmpty(opts.CampoGrafica2);
        LabelsActivos = !string.IsNullOrEmpty(opts.CampoLabels);

        // c is the running right edge: continuing the example, an active water table of width 4
        // spans 12 to 16, and a disabled first graph then gets 16 to 16.
        if (NFActivo) { c += sep; XNFIni = c; XNFFin = c + L.AnchoNF; c = XNFFin; }
        else { XNFIni = XNFFin = c; }

        if (Grafica1Activa) { c += sep; XGrafica1Ini = c; XGrafica1Fin = c + L.AnchoGrafica1; c = XGrafica1Fin; }
        else { XGrafica1Ini = XGrafica1Fin = c; }

        if (Grafica2Activa) { c += sep; XGrafica2Ini = c; XGrafica2Fin = c + L.AnchoGrafica2; c = XGrafica2Fin; }
        else { XGrafica2Ini = XGrafica2Fin = c; }

        if (LabelsActivos) { c += sep; XLabelsIni = c; XLabelsFin = c + L.AnchoLabels; c = XLabelsFin; }
        else { XLabelsIni = XLabelsFin = c; }

        XTotalIzq = opts.DibujarEje ? XEjeIni : XColEstratIni;
        XTotalDer = c;
    }
}
