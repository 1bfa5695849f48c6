/*
 * A custom-drawn progress bar that is hidden until shown. Setting Valeur repaints it at once. The
 * painted fill is the share of Valeur between BorneMin and BorneMax.
 */
using System;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Petite barre de progression, masquée par défaut, affichée pendant un import.
/// </summary>
public class JaugeImport : Control
{
    private int _valeur;
    /// <summary>
    /// Update paints synchronously, so progress is visible even while the same thread keeps
    /// working.
    /// </summary>
    public int Valeur { get => _valeur; set { _valeur = value; Invalidate(); Update(); } }
    public int BorneMin { get; set; } = 1;
    public int BorneMax { get; set; } = 100;

    public JaugeImport()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Visible = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using (var fond = new System.Drawing.SolidBrush(Theme.GrisClair)) e.Graphics.FillRectangle(fond, ClientRectangle);
        int etendue = BorneMax - BorneMin;
        // The ratio is clamped to 0..1. For example, min 1, max 100 and value 50 give 49/99 ≈
        // 0.49. When max is not above min, the bar is drawn full.
        double pourcent = etendue <= 0 ? 1 : Math.Max(0, Math.Min((double)(Valeur - BorneMin) / etendue, 1));
        using var remplissage = new System.Drawing.SolidBrush(Theme.Bordeaux);
        e.Graphics.FillRectangle(remplissage, 0, 0, (int)Math.Round(Width * pourcent), Height);
    }
}
