using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace SyteVex.QuickSupport;

/// <summary>
/// Fenêtre de l'assistance à la volée : le code court, l'état, la saisie du code quand il en faut
/// un, la séance en cours et le chat avec le technicien.
/// La fenêtre est créée sur le thread qui appelle le constructeur (celui de RunMessageLoop) ;
/// chaque appel venu de l'orchestration est reporté sur ce thread.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class StatusWindow
{
    /// <summary>Titre de la fenêtre, par lequel une seconde instance la retrouve.</summary>
    private const string Titre = "Pelnetra — Assistance à distance";
    /// <summary>Durée pendant laquelle ForcerActive suffit, le temps que la séance démarre.</summary>
    private static readonly TimeSpan DelaiForcage = TimeSpan.FromSeconds(30);

    private readonly Func<bool> _seanceActive;
    private readonly Form _form;
    private readonly Label _code = new() { AutoSize = true, Font = new Font("Segoe UI", 24F, FontStyle.Bold) };
    private readonly Label _statut = new() { AutoSize = true, MaximumSize = new Size(380, 0) };
    private readonly Label _seance = new() { AutoSize = true, Font = new Font("Segoe UI", 9.75F, FontStyle.Bold) };
    private readonly TableLayoutPanel _saisie;
    private readonly TextBox _codeSaisi = new() { Dock = DockStyle.Fill };
    private readonly Button _connexion = new() { Text = "Connexion", AutoSize = true };
    private readonly TextBox _fil = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
    private readonly TextBox _message = new() { Dock = DockStyle.Fill };
    private readonly Button _envoyer = new() { Text = "Envoyer", AutoSize = true };
    private readonly System.Windows.Forms.Timer _minuterie = new() { Interval = 1000 };
    private DateTime _forceeJusqua = DateTime.MinValue;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindow(string? lpClassName, string lpWindowName);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);
    private const int SW_RESTORE = 9;

    /// <param name="seanceActive">Dit si une séance à distance est en cours.</param>
    /// <param name="surFermeture">Appelé à la fermeture de la fenêtre.</param>
    /// <param name="surCode">Reçoit le code saisi (bouton « Connexion »).</param>
    /// <param name="surMessage">Envoie un message du chat au technicien.</param>
    public StatusWindow(Func<bool> seanceActive, Action surFermeture, Action<string> surCode, Action<string> surMessage)
    {
        _seanceActive = seanceActive;
        _form = new Form
        {
            Text = Titre,
            ClientSize = new Size(400, 480),
            MinimumSize = new Size(360, 420),
            StartPosition = FormStartPosition.CenterScreen,
            MaximizeBox = false,
            Font = new Font("Segoe UI", 9F),
        };

        _saisie = Ligne(_codeSaisi, _connexion);
        _saisie.Visible = false;
        var grille = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(10) };
        grille.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var c in new Control[]
                 {
                     new Label { Text = "Votre code d'assistance :", AutoSize = true }, _code, _statut, _seance, _saisie,
                     new Label { Text = "Messages :", AutoSize = true, Margin = new Padding(3, 12, 3, 3) }, _fil,
                     Ligne(_message, _envoyer),
                 })
        {
            grille.RowStyles.Add(c == _fil ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));
            grille.Controls.Add(c);
        }
        _form.Controls.Add(grille);
        AfficherSeance(false);

        _connexion.Click += (_, _) =>
        {
            var code = _codeSaisi.Text.Trim();
            if (code.Length > 0) surCode(code);
        };
        _envoyer.Click += (_, _) =>
        {
            var corps = _message.Text.Trim();
            if (corps.Length == 0) return;
            _message.Clear();
            Ajouter("Vous", corps);
            surMessage(corps);
        };
        // Entrée valide la zone qui a le focus.
        _codeSaisi.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _connexion.PerformClick(); } };
        _message.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _envoyer.PerformClick(); } };

        _minuterie.Tick += (_, _) => ActualiserSeance();
        _form.FormClosed += (_, _) =>
        {
            _minuterie.Stop();
            surFermeture();
        };

        // Poignée créée tout de suite, sur ce thread : les appels faits avant RunMessageLoop
        // y sont reportés et traités dès que la boucle tourne.
        _ = _form.Handle;
    }

    public void SetCode(string code) => SurFenetre(() => _code.Text = code);

    public void SetStatus(string statut) => SurFenetre(() => _statut.Text = statut);

    /// <summary>Montre ou cache la saisie du code et son bouton « Connexion ».</summary>
    public void SetNeedCode(bool besoin) => SurFenetre(() =>
    {
        _saisie.Visible = besoin;
        if (besoin)
        {
            _codeSaisi.SelectAll();
            _codeSaisi.Focus();
        }
    });

    /// <summary>Affiche la séance comme active sans attendre qu'elle ait démarré.</summary>
    public void ForcerActive() => SurFenetre(() =>
    {
        _forceeJusqua = DateTime.UtcNow + DelaiForcage;
        AfficherSeance(true);
    });

    public void AjouterMessage(string auteur, string corps) => SurFenetre(() => Ajouter(auteur, corps));

    /// <summary>Affiche la fenêtre et traite ses messages jusqu'à sa fermeture.</summary>
    public void RunMessageLoop()
    {
        _minuterie.Start();
        Application.Run(_form);
    }

    /// <summary>Ramène au premier plan la fenêtre d'une instance déjà lancée.</summary>
    public static void TryFocusExisting()
    {
        var h = FindWindow(null, Titre);
        if (h == 0) return;
        ShowWindow(h, SW_RESTORE);
        SetForegroundWindow(h);
    }

    private void ActualiserSeance()
    {
        bool active;
        try { active = _seanceActive(); }
        catch { return; }
        // Une fois la séance vue active, c'est elle seule qui décide.
        if (active) _forceeJusqua = DateTime.MinValue;
        AfficherSeance(active || DateTime.UtcNow < _forceeJusqua);
    }

    private void AfficherSeance(bool active)
    {
        _seance.Text = active ? "● Séance à distance en cours" : "Aucune séance à distance en cours";
        _seance.ForeColor = active ? Color.Firebrick : SystemColors.GrayText;
    }

    private void Ajouter(string auteur, string corps)
        => _fil.AppendText($"[{DateTime.Now:HH:mm}] {auteur} : {corps}{Environment.NewLine}");

    private void SurFenetre(Action action)
    {
        try
        {
            if (_form.IsDisposed) return;
            if (_form.InvokeRequired) _form.BeginInvoke(action);
            else action();
        }
        // Fenêtre fermée entre-temps.
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException) { }
    }

    private static TableLayoutPanel Ligne(Control zone, Button bouton)
    {
        var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, AutoSize = true };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        t.Controls.Add(zone, 0, 0);
        t.Controls.Add(bouton, 1, 0);
        return t;
    }
}
