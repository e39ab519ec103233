/*
 * Runs the sign designer window. It keeps one SchildEntwurf in memory and takes edits from the
 * palettes, mouse gestures on the canvas, arrow keys and the property panel. Most edits follow one
 * path: change the design, set _geaendert, trim it with EntwurfGeometrie.Zuschneiden, then call
 * Neuzeichnen. Neuzeichnen rebuilds the SVG through SvgErzeuger, shows it in the preview image and
 * refreshes the selection overlay and the layer list. ZuBild and ZuEntwurf convert between canvas
 * pixels and design points using the zoom and the fixed margin Umgebung. While code writes values
 * into controls it sets _laedt, so their change handlers do not write those values back into the
 * design.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Meltavo.VzPlan.App.Services;
using Meltavo.VzPlan.Core.Catalog;
using Meltavo.VzPlan.Core.Designer;
using Microsoft.Win32;
using Rectangle = System.Windows.Shapes.Rectangle;


namespace Meltavo.VzPlan.App.Designer;

public partial class DesignerFenster : Window
{
    /// <summary>
    /// Custom data format for a dragged PaletteEintrag. Flaeche_DragOver and Flaeche_Drop accept
    /// only this format, so drags from any other source show no drop effect.
    /// </summary>
    private const string DragFormat = "Meltavo.PaletteEintrag";

    /// <summary>
    /// Raum um die Schildfläche, in den Zeichen ragen dürfen (Entwurfspunkte).
    /// </summary>
    private const double Umgebung = 160;

    /// <summary>
    /// German culture for displayed numbers, so Z, the zoom label and the size info use a decimal
    /// comma, e.g. 12.5 shows as "12,5".
    /// </summary>
    private static readonly CultureInfo De = new("de-DE");

    private readonly SignLibrary _katalog;
    private readonly DesignedSignRepository _bibliothek;
    private readonly PiktogrammKatalog _piktogramme;
    /// <summary>
    /// Run by Uebernehmen after every save or delete so the owner can refresh. It is invoked with
    /// ?., so a null callback is simply skipped.
    /// </summary>
    private readonly Action _gespeichert;

    /// <summary>
    /// One measurer shared by the SVG generator, the templates and every EntwurfGeometrie call, so
    /// text boxes are sized the same way everywhere.
    /// </summary>
    private readonly WpfTextMesser _messer = new();
    private readonly SvgErzeuger _erzeuger;
    /// <summary>
    /// Maps an SVG file path to its text, or to null when the file was missing at the first
    /// request. SinnbildImport_Click clears it.
    /// </summary>
    private readonly Dictionary<string, string?> _svgCache = new();

    private SchildEntwurf _entwurf = NeuerEntwurf();
    /// <summary>
    /// Element selected on the canvas and in the layer list. Null hides the element panel and
    /// leaves the overlay empty.
    /// </summary>
    private EntwurfElement? _gewaehlt;
    /// <summary>Zuletzt berechnete Schildfläche.</summary>
    private Rechteck _flaeche;
    /// <summary>
    /// True while code fills controls from the design. The change handlers return early while it is
    /// set, so a programmatic update is neither written back nor counted as a change.
    /// </summary>
    private bool _laedt;
    /// <summary>
    /// Unsaved-changes flag. It shows as " *" in the title and is checked by VerwerfenOk before the
    /// design is replaced or the window closes.
    /// </summary>
    private bool _geaendert;
    /// <summary>
    /// SVG text from the last Neuzeichnen. Saving and both exports call Neuzeichnen first, so it
    /// matches the current design.
    /// </summary>
    private string _svg = "";
    private double _zoom = 1.0;
    /// <summary>
    /// Set while Planen has a background redraw queued, so further calls in the same cycle queue
    /// nothing more.
    /// </summary>
    private bool _neuzeichnenGeplant;

    // Zeichen-Interaktion im Entwurfsraum
    private enum Modus { Keiner, Verschieben, Skalieren, Drehen }
    /// <summary>
    /// Gesture started by the last left press on the canvas. Flaeche_MouseMove acts on it, and
    /// Flaeche_MouseUp resets it to Keiner.
    /// </summary>
    private Modus _modus = Modus.Keiner;
    /// <summary>
    /// Canvas position of the press. Every move measures its delta from here rather than from the
    /// previous move, so rounding errors do not add up during a drag.
    /// </summary>
    private Point _start;
    /// <summary>
    /// Element values captured at the press. Each mouse move recomputes the element from these
    /// values plus the total delta.
    /// </summary>
    private double _startX, _startY, _startBreite, _startHoehe, _startSchrift;

    /// <summary>
    /// Scaling handles paired with their corner number: 0 top left, 1 top right, 2 bottom right, 3
    /// bottom left, as the Skalieren case reads them.
    /// </summary>
    private readonly List<(Rectangle Griff, int Ecke)> _eckGriffe = new();
    private Rectangle? _griffSkalieren, _griffDrehen;
    /// <summary>
    /// Edge length in screen pixels. It is not multiplied by the zoom, so handles keep the same
    /// size at every zoom level.
    /// </summary>
    private const double GriffGroesse = 12;

    // Palette: Drag & Drop
    private Point _dragStart;
    /// <summary>
    /// Palette entry under the last press. Palette_MouseMove starts a drag only while it is set,
    /// and clears it when it does.
    /// </summary>
    private PaletteEintrag? _dragEintrag;
    /// <summary>
    /// Measured width of the selected text at the press. It is the reference for scaling the font
    /// height by dragging.
    /// </summary>
    private double _startBreiteText;
    /// <summary>
    /// Corner being dragged while scaling. The default 2 is the bottom right handle, which every
    /// non-automatic element gets.
    /// </summary>
    private int _ecke = 2;

    // Ebenenliste
    private List<EbeneEintrag> _ebenen = new();

    public DesignerFenster(SignLibrary katalog, DesignedSignRepository bibliothek,
        PiktogrammKatalog piktogramme, Action gespeichert)
    {
        InitializeComponent();
        _katalog = katalog;
        _bibliothek = bibliothek;
        _piktogramme = piktogramme;
        _gespeichert = gespeichert;
        // The generator receives the shared measurer and LadeSvg as its source of building-block
        // SVG. It must exist before EntwurfLaden below calls Neuzeichnen.
        _erzeuger = new SvgErzeuger(_messer, LadeSvg);

        PiktoListe.ItemsSource = null;
        PiktogrammeZeigen("");
        GespeichertAktualisieren();
        // Loading a blank design also renders the first preview and scrolls to the sign.
        EntwurfLaden(NeuerEntwurf());
        // Die Tastenkürzel hören im Vorschaubereich: So verändern sie eine angeklickte
        // Fläche, ohne beim Tippen in den Feldern dazwischenzufunken.
        Loaded += (_, _) => Flaeche.Focus();
    }

    /// <summary>Kommt vom Katalog: ein gespeichertes Zeichen gezielt zeigen.</summary>
    public void Oeffne(string nr)
    {
        // If the user cancels the question about unsaved changes, or a requested save fails, the
        // current design stays. A number that cannot be loaded changes nothing and shows no
        // message.
        if (!VerwerfenOk()) return;
        if (_bibliothek.LadeEntwurf(nr) is not { } entwurf) return;
        EntwurfLaden(entwurf);
        Status(nr + " geöffnet.");
    }

    // ================= Start & Quellen =================

    private static SchildEntwurf NeuerEntwurf() => new();

    /// <summary>
    /// Bausteinfabrik für den Core: SVG-Text eines Bausteins, <c>null</c> wenn die Grafik
    /// fehlt. Ein Sinnbild kommt aus den importierten und mitgelieferten Grafiken, ein
    /// Katalogzeichen aus der Datenbank.
    /// </summary>
    private string? LadeSvg(EntwurfElement e)
    {
        // A symbol is found through the pictogram catalogue; anything else goes through the sign
        // catalogue, searched with an empty code when Quelle is null. A failed lookup yields null.
        string? datei = e.Art == ElementArt.Sinnbild
            ? _piktogramme.Finde(e.Quelle) is { } pikto ? _piktogramme.Pfad(pikto) : null
            : _katalog.Catalog.Find(e.Quelle ?? "") is { } vorlage
                ? Path.Combine(_katalog.Catalog.Directory, vorlage.SvgFile)
                : null;
        if (datei is null) return null;
        // Null is cached as well, so a missing file is not checked on disk again until the cache
        // is cleared.
        if (!_svgCache.TryGetValue(datei, out var inhalt))
        {
            inhalt = File.Exists(datei) ? File.ReadAllText(datei) : null;
            _svgCache[datei] = inhalt;
        }
        return inhalt;
    }

    private void PiktogrammeZeigen(string suche)
    {
        // Each hit is labelled with its description, or with its name when the description is
        // blank. The thumbnail Uri is null when the file does not exist.
        var treffer = _piktogramme.Suche(suche)
            .Select(p => new PaletteEintrag(ElementArt.Sinnbild, p.Id,
                string.IsNullOrWhiteSpace(p.Beschreibung) ? p.Name : p.Beschreibung, p.Gruppe,
                File.Exists(_piktogramme.Pfad(p)) ? new Uri(_piktogramme.Pfad(p)) : null))
            .ToList();
        // Grouping the view by Gruppe supplies the group headers that the GroupStyle of PiktoListe
        // shows.
        var ansicht = new ListCollectionView(treffer);
        ansicht.GroupDescriptions.Add(new PropertyGroupDescription(nameof(PaletteEintrag.Gruppe)));
        PiktoListe.ItemsSource = ansicht;
    }

    private void SinnbildImport_Click(object sender, RoutedEventArgs e)
    {
        var feld = new OpenFileDialog
        {
            Filter = "SVG-Grafik (*.svg)|*.svg",
            Title = "Eigenes Sinnbild importieren",
            Multiselect = true
        };
        if (feld.ShowDialog(this) != true) return;
        // Counts only files for which Importiere returned a result. A file that throws IOException
        // is skipped and the remaining files are still tried.
        int angelegt = 0;
        foreach (var datei in feld.FileNames)
        {
            try { if (_piktogramme.Importiere(datei) is not null) angelegt++; }
            catch (IOException) { /* nicht lesbar */ }
        }
        // Clearing the cache and the search makes the new symbols appear in the full, freshly read
        // list.
        _svgCache.Clear();
        PiktoSuche.Text = "";
        PiktogrammeZeigen("");
        Status(angelegt == 0
            ? "Keine SVG-Datei übernommen."
            : $"{angelegt} Sinnbild(er) importiert (Gruppe „Eigene Sinnbilder – importiert“).");
    }

    private void PiktoSuche_TextChanged(object sender, TextChangedEventArgs e)
        => PiktogrammeZeigen(PiktoSuche.Text);

    private void ZeichenSuche_TextChanged(object sender, TextChangedEventArgs e)
    {
        // A blank search empties the list and restores the hint instead of listing the whole
        // catalogue.
        if (string.IsNullOrWhiteSpace(ZeichenSuche.Text))
        {
            ZeichenListe.ItemsSource = null;
            ZeichenHinweis.Text = "Ganze Zeichen des Katalogs, z. B. als Hauptzeichen oder Vorlage";
            return;
        }
        // At most 80 hits are listed, so the count shown in the hint never exceeds 80.
        var treffer = _katalog.Catalog.Search(ZeichenSuche.Text).Take(80).ToList();
        ZeichenListe.ItemsSource = treffer.Select(z => new PaletteEintrag(
            ElementArt.Katalog, z.Code, z.Title, z.VariantGroup,
            File.Exists(Path.Combine(_katalog.Catalog.Directory, z.SvgFile))
                ? new Uri(Path.Combine(_katalog.Catalog.Directory, z.SvgFile)) : null)).ToList();
        ZeichenHinweis.Text = treffer.Count == 0
            ? "Nichts gefunden"
            : $"{treffer.Count} Treffer";
    }

    // ================= Palette: per Drag & Drop oder Doppelklick einfügen =================

    /// <summary>Der Palette-Eintrag unter dem Mauszeiger, egal ob Liste oder Bildchen angeklickt wird.</summary>
    private static PaletteEintrag? EintragUnter(ListBox liste, object quelle)
    {
        // ContainerFromElement walks up from the clicked visual, text or thumbnail, to its
        // ListBoxItem. A click on empty list space gives null.
        var feld = quelle as DependencyObject;
        return feld is null
            ? null
            : ItemsControl.ContainerFromElement(liste, feld) is ListBoxItem item
                ? item.DataContext as PaletteEintrag
                : null;
    }

    private void Palette_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Measured against the window root, like e.GetPosition(null) in Palette_MouseMove, so the
        // two positions are comparable.
        _dragStart = e.GetPosition(null);
        _dragEintrag = EintragUnter((ListBox)sender, e.OriginalSource);
    }

    private void Palette_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _dragEintrag is null) return;
        var weg = e.GetPosition(null) - _dragStart;
        // The drag starts only once the pointer passes the system drag distance on either axis, so
        // a plain click or a double-click does not start one.
        if (Math.Abs(weg.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(weg.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        var eintrag = _dragEintrag;
        // Cleared before DoDragDrop, which blocks until the drop ends, so one press cannot start a
        // second drag.
        _dragEintrag = null;
        DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(DragFormat, eintrag), DragDropEffects.Copy);
    }

    private void Palette_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click inserts the entry at the sign centre instead of at a drop position.
        if (EintragUnter((ListBox)sender, e.OriginalSource) is { } eintrag)
            Hinzufuegen(eintrag, MitteDesSchilds());
    }

    private void Flaeche_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DragFormat) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Flaeche_Drop(object sender, DragEventArgs e)
    {
        // The drop point on the canvas, converted to design points, becomes the centre of the new
        // element.
        if (e.Data.GetData(DragFormat) is PaletteEintrag eintrag)
            Hinzufuegen(eintrag, ZuEntwurf(e.GetPosition(Flaeche)));
        e.Handled = true;
    }

    /// <summary>
    /// Each building-block button inserts a fixed default element at the sign centre. Text gets
    /// only a font height of 48; its box comes from measuring.
    /// </summary>
    private void BausteinText_Click(object sender, RoutedEventArgs e)
        => Hinzufuegen(new EntwurfElement { Art = ElementArt.Text, Text = "Text", Schrifthoehe = 48 }, MitteDesSchilds());

    private void BausteinPfeil_Click(object sender, RoutedEventArgs e)
        => Hinzufuegen(new EntwurfElement { Art = ElementArt.Pfeil, Breite = 140, Hoehe = 56 }, MitteDesSchilds());

    private void BausteinBalken_Click(object sender, RoutedEventArgs e)
        => Hinzufuegen(new EntwurfElement { Art = ElementArt.Balken, Breite = 220, Hoehe = 6, BisZumRahmen = true }, MitteDesSchilds());

    /// <summary>
    /// The stripe starts in the lower-half position, not free, and is inserted below all other
    /// elements.
    /// </summary>
    private void BausteinStreifen_Click(object sender, RoutedEventArgs e)
        => Hinzufuegen(new EntwurfElement { Art = ElementArt.Streifen, Breite = 300, Hoehe = 100, Strichbreite = 90, Lage = ElementLage.UntereHaelfte },
            MitteDesSchilds());

    // ================= Vorlagen vom Programm ausrechnen lassen =================

    private void VorlageHoehe_Click(object sender, RoutedEventArgs e)
    {
        if (!VerwerfenOk()) return;
        // Both templates are trimmed with Zuschneiden before loading, like any edited design; the
        // height-limit template also needs the measurer for its text.
        var vorlage = SchildVorlagen.Hoehenbegrenzung(_messer);
        EntwurfGeometrie.Zuschneiden(vorlage, _messer);
        EntwurfLaden(vorlage);
    }

    private void VorlageOrtsausgang_Click(object sender, RoutedEventArgs e)
    {
        if (!VerwerfenOk()) return;
        var vorlage = SchildVorlagen.Ortsausgang();
        EntwurfGeometrie.Zuschneiden(vorlage, _messer);
        EntwurfLaden(vorlage);
    }

    // ================= Entwurf: Elemente einfügen =================

    /// <summary>Mitte der Schildfläche in Entwurfspunkten.</summary>
    private Point MitteDesSchilds()
    {
        // Computed from the design rather than from _flaeche, so the result is current even before
        // the next redraw.
        var box = EntwurfGeometrie.Schildflaeche(_entwurf, _messer);
        return new Point(box.MitteX, box.MitteY);
    }

    private void Hinzufuegen(PaletteEintrag eintrag, Point mitte)
    {
        // Sinnbilder ohne eigene bunte Farben werden beim Einfügen zum Umfärben markiert.
        var element = new EntwurfElement { Art = eintrag.Art, Quelle = eintrag.Quelle };
        string? svg = LadeSvg(element);
        // A graphic that cannot be loaded is not inserted; the status bar says so.
        if (svg is null)
        {
            Status("Das Symbol lässt sich nicht laden.");
            return;
        }
        // Catalogue signs start 160 high and symbols 100, with the width taken from the SVG aspect
        // ratio and capped at 260. Example: ratio 3 would give 300 wide, so the size becomes 260 ×
        // 86.7.
        double seite = SvgErzeuger.Seitenverhaeltnis(svg);
        double hoehe = eintrag.Art == ElementArt.Katalog ? 160 : 100;
        double breite = hoehe * seite;
        if (breite > 260) { breite = 260; hoehe = breite / seite; }
        // Umfaerben is set only for symbols, and only when their SVG has no colourful colours of
        // its own.
        if (eintrag.Art == ElementArt.Sinnbild)
            element.Umfaerben = !SvgErzeuger.HatBunteFarben(svg);
        element.Breite = Math.Round(breite, 1);
        element.Hoehe = Math.Round(hoehe, 1);
        Hinzufuegen(element, mitte);
    }

    private void Hinzufuegen(EntwurfElement el, Point mitte)
    {
        // Centres the element's box on mitte. Text uses its measured size because Breite and Hoehe
        // do not describe it. Example: a 140 × 56 arrow at centre (300, 200) gets X 230 and Y 172.
        if (el.Art == ElementArt.Text)
        {
            var box = EntwurfGeometrie.Groesse(el, _messer);
            el.X = mitte.X - box.Breite / 2;
            el.Y = mitte.Y - box.Hoehe / 2;
        }
        else
        {
            el.X = mitte.X - el.Breite / 2;
            el.Y = mitte.Y - el.Hoehe / 2;
        }
        el.X = Math.Round(el.X, 1);
        el.Y = Math.Round(el.Y, 1);
        // Diagonalstreifen kommen unter die Zeichen, an denen sie anliegen – zugleich SVG-Reihenfolge.
        if (el.Art == ElementArt.Streifen) _entwurf.Elemente.Insert(0, el);
        else _entwurf.Elemente.Add(el);
        // Zuschneiden runs before Waehle and Neuzeichnen so the overlay and the surface are
        // computed from the trimmed design.
        _geaendert = true;
        EntwurfGeometrie.Zuschneiden(_entwurf, _messer);
        Waehle(el);
        Neuzeichnen();
        // A new text receives focus with all of its text selected, so typing replaces the
        // placeholder at once.
        if (el.Art == ElementArt.Text)
        {
            TextFeld.Focus();
            TextFeld.SelectAll();
        }
    }

    // ================= Entwurf: Anzeige =================

    /// <summary>Schirmpunkt innerhalb des Vorschaubereichs → Entwurfspunkt.</summary>
    private Point ZuEntwurf(Point p) => new(p.X / _zoom - Umgebung, p.Y / _zoom - Umgebung);

    /// <summary>Entwurfspunkt → Schirmpunkt innerhalb des Vorschaubereichs.</summary>
    private Point ZuBild(double x, double y) => new((x + Umgebung) * _zoom, (y + Umgebung) * _zoom);

    /// <summary>
    /// Schild-Vorschau neu rendern. Mehrere Änderungen im selben Takt (Ziehen der Maus) werden
    /// zu einem Zeichnen zusammengefasst.
    /// </summary>
    private void Planen()
    {
        // Background priority runs after input and rendering, so a burst of mouse moves in one
        // frame yields one redraw. The flag is reset inside the callback so the next change can
        // queue again.
        if (_neuzeichnenGeplant) return;
        _neuzeichnenGeplant = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            _neuzeichnenGeplant = false;
            Neuzeichnen();
        });
    }

    private void Neuzeichnen()
    {
        // _flaeche is refreshed first because the preview placement, the canvas size, the overlay
        // and ZeigeSchild all read it.
        _flaeche = EntwurfGeometrie.Schildflaeche(_entwurf, _messer);
        _svg = _erzeuger.Erzeuge(_entwurf);
        Vorschau.Source = SvgBild.Vorschau(_svg);
        // The preview image covers exactly the sign surface. It sits at the surface's design
        // position plus the margin, scaled by the zoom.
        var links = ZuBild(_flaeche.X, _flaeche.Y);
        Canvas.SetLeft(Vorschau, links.X);
        Canvas.SetTop(Vorschau, links.Y);
        Vorschau.Width = _flaeche.Breite * _zoom;
        Vorschau.Height = _flaeche.Hoehe * _zoom;
        // Der Bereich wächst mit dem Zoom, damit nichts außerhalb der Zeichenfläche liegt.
        Flaeche.Width = Math.Max(1200, (_flaeche.Rechts + Umgebung) * _zoom);
        Flaeche.Height = Math.Max(800, (_flaeche.Unten + Umgebung) * _zoom);
        UeberlagerungAktualisieren();
        EbenenAktualisieren();
        // Size in UTF-8 bytes. From 1024 bytes on it is shown in KB with one decimal, e.g. 2560
        // bytes → "2,5 KB".
        int bytes = System.Text.Encoding.UTF8.GetByteCount(_svg);
        InfoText.Text = $"Größe: {_flaeche.Breite:0} × {_flaeche.Hoehe:0} · SVG "
            + (bytes < 1024 ? bytes + " Byte" : (bytes / 1024.0).ToString("0.#", De) + " KB");
        Titelzeile();
    }

    /// <summary>
    /// Shows the name or "ohne Namen", then the saved number in parentheses once the design has an
    /// Id, then " *" while changes are unsaved.
    /// </summary>
    private void Titelzeile()
        => Title = "Verkehrsschild-Designer – "
           + (string.IsNullOrWhiteSpace(_entwurf.Name) ? "ohne Namen" : _entwurf.Name)
           + (_entwurf.Id.Length > 0 ? $" ({_entwurf.Id})" : "")
           + (_geaendert ? " *" : "");

    // ================= Auswahlrahmen und Griffe =================

    private void UeberlagerungAktualisieren()
    {
        // Alte Griffe aus dem Bereich nehmen.
        for (int i = Flaeche.Children.Count - 1; i >= 0; i--)
            if (Flaeche.Children[i] is FrameworkElement fe && fe.Tag as string == "ov")
                Flaeche.Children.RemoveAt(i);
        // The handle fields are reset together with the removed shapes, so Flaeche_MouseDown
        // cannot match a handle that is no longer on the canvas.
        _griffSkalieren = _griffDrehen = null;
        _eckGriffe.Clear();
        if (_gewaehlt is null) return;

        var blau = new SolidColorBrush(Color.FromRgb(0x1E, 0x88, 0xE5));

        // Ein automatisch ausgefülltes Element hat keine eigene Größe: Umrandet wird die
        // Fläche, die es gerade belegt.
        if (EntwurfGeometrie.IstAutomatisch(_gewaehlt))
        {
            // An automatic element gets a dashed frame at least 2 pixels each way and no handles,
            // so the mouse cannot scale or rotate it.
            var voll = EntwurfGeometrie.AutoFlaeche(_entwurf, _gewaehlt, _flaeche).Flaeche;
            var links = ZuBild(voll.X, voll.Y);
            var rahmen = new Rectangle
            {
                Width = Math.Max(2, voll.Breite * _zoom),
                Height = Math.Max(2, voll.Hoehe * _zoom),
                Stroke = blau,
                StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                Tag = "ov",
                IsHitTestVisible = false
            };
            Canvas.SetLeft(rahmen, links.X);
            Canvas.SetTop(rahmen, links.Y);
            Flaeche.Children.Add(rahmen);
            return;
        }

        // The frame is the unrotated box, turned by the element's rotation around its own centre,
        // which is also the box centre.
        var box = EntwurfGeometrie.Box(_gewaehlt, _messer);
        var o = ZuBild(box.X, box.Y);
        double w = box.Breite * _zoom, h = box.Hoehe * _zoom;

        var auswahl = new Rectangle
        {
            Width = w,
            Height = h,
            Stroke = blau,
            StrokeThickness = 1.5,
            StrokeDashArray = new DoubleCollection { 4, 3 },
            Tag = "ov",
            IsHitTestVisible = false,
            RenderTransform = new RotateTransform(_gewaehlt.Drehung, w / 2, h / 2)
        };
        Canvas.SetLeft(auswahl, o.X);
        Canvas.SetTop(auswahl, o.Y);
        Flaeche.Children.Add(auswahl);

        // Griffe sitzen am gedrehten Rand.
        double c = _gewaehlt.Drehung * Math.PI / 180;
        // Dreh turns an offset from the box centre by the element's rotation and adds the centre,
        // giving a rotated corner in design points. Example: at 90° the offset (w/2, h/2) becomes
        // (−h/2, w/2).
        Point Dreh(double dx, double dy) => new(
            box.MitteX + dx * Math.Cos(c) - dy * Math.Sin(c),
            box.MitteY + dx * Math.Sin(c) + dy * Math.Cos(c));

        // The bottom right handle, corner 2, is created for every non-automatic element and also
        // kept as _griffSkalieren.
        _griffSkalieren = Griff(Dreh(box.Breite / 2, box.Hoehe / 2), Brushes.White, Cursors.SizeNWSE);
        _eckGriffe.Add((_griffSkalieren, 2));
        // The other three corners appear only for unrotated non-text elements. For them the
        // Skalieren case shifts X and Y along the unrotated axes.
        if (_gewaehlt.Art != ElementArt.Text && Math.Abs(_gewaehlt.Drehung) < 0.01)
        {
            _eckGriffe.Add((Griff(Dreh(-box.Breite / 2, -box.Hoehe / 2), Brushes.White, Cursors.SizeNWSE), 0));
            _eckGriffe.Add((Griff(Dreh(box.Breite / 2, -box.Hoehe / 2), Brushes.White, Cursors.SizeNESW), 1));
            _eckGriffe.Add((Griff(Dreh(-box.Breite / 2, box.Hoehe / 2), Brushes.White, Cursors.SizeNESW), 3));
        }
        // The green rotation handle sits 28 screen pixels beyond the top edge along the rotated
        // axis. Dividing by the zoom keeps that distance the same at every zoom.
        _griffDrehen = Griff(Dreh(0, -box.Hoehe / 2 - 28 / _zoom),
            new SolidColorBrush(Color.FromRgb(0x2E, 0x9E, 0x2D)), Cursors.Hand);
    }

    private Rectangle Griff(Point mitteEntwurf, Brush fuellung, Cursor cursor)
    {
        // The handle is centred on the design point, and ZIndex 10 puts it above the preview.
        // Unlike the frames it stays hit-testable, so Flaeche_MouseDown can recognise it through
        // OriginalSource.
        var p = ZuBild(mitteEntwurf.X, mitteEntwurf.Y);
        var griff = new Rectangle
        {
            Width = GriffGroesse,
            Height = GriffGroesse,
            Fill = fuellung,
            Stroke = new SolidColorBrush(Color.FromRgb(0x1E, 0x88, 0xE5)),
            StrokeThickness = 1.5,
            RadiusX = 2,
            RadiusY = 2,
            Tag = "ov",
            Cursor = cursor
        };
        Canvas.SetLeft(griff, p.X - GriffGroesse / 2);
        Canvas.SetTop(griff, p.Y - GriffGroesse / 2);
        Panel.SetZIndex(griff, 10);
        Flaeche.Children.Add(griff);
        return griff;
    }

    // ================= Entwurf: Interaktion =================

    private void Zoom_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire during InitializeComponent while the XAML sets the slider's range
        // and value, before ZoomText further down is assigned; hence the null checks.
        if (Vorschau is null || ZoomText is null) return;
        _zoom = ZoomRegler.Value;
        ZoomText.Text = (_zoom * 100).ToString("0", De) + " %";
        // Before the first render _svg is empty and there is nothing to rescale.
        if (Vorschau is not null && _svg.Length > 0) Neuzeichnen();
    }

    private void Rollbereich_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only Ctrl+wheel zooms; otherwise the event stays unhandled and the ScrollViewer scrolls.
        // Each notch multiplies or divides by 1.1 within the slider's range, e.g. 1.0 → 1.1 →
        // 1.21, and setting the slider runs Zoom_Changed.
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
        ZoomRegler.Value = Math.Clamp(ZoomRegler.Value * (e.Delta > 0 ? 1.1 : 1 / 1.1),
            ZoomRegler.Minimum, ZoomRegler.Maximum);
        e.Handled = true;
    }

    private void Flaeche_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Auch beim Klick ins Leere behalten die Tastenkürzel ihren Empfänger.
        Flaeche.Focus();
        Keyboard.Focus(Flaeche);
        var p = e.GetPosition(Flaeche);
        _start = p;

        // Handles are checked before the hit test, so a handle lying over another element wins. A
        // default tuple from FirstOrDefault has a null Griff, which the pattern rejects.
        if (_gewaehlt is not null && _eckGriffe.FirstOrDefault(g => g.Griff == e.OriginalSource) is { Griff: not null } ecke)
        {
            _modus = Modus.Skalieren;
            _ecke = ecke.Ecke;
        }
        else if (_gewaehlt is not null && e.OriginalSource == _griffDrehen)
        {
            _modus = Modus.Drehen;
        }
        else
        {
            // Elsewhere the press selects the element under the pointer, or clears the selection
            // on empty space. Automatic elements can be selected but not moved.
            var punkt = ZuEntwurf(p);
            var getroffen = EntwurfGeometrie.ElementBei(_entwurf, punkt.X, punkt.Y, _messer);
            Waehle(getroffen);
            _modus = getroffen is not null && !EntwurfGeometrie.IstAutomatisch(getroffen)
                ? Modus.Verschieben : Modus.Keiner;
        }

        // The start values are read only after the selection is settled, from whichever element is
        // now selected.
        if (_gewaehlt is not null)
        {
            _startX = _gewaehlt.X;
            _startY = _gewaehlt.Y;
            _startBreite = _gewaehlt.Breite;
            _startHoehe = _gewaehlt.Hoehe;
            _startSchrift = _gewaehlt.Schrifthoehe;
            MerkeTextBreite();
        }
        // Capturing the mouse keeps move and up events arriving even when the pointer leaves the
        // canvas during a drag.
        if (_modus != Modus.Keiner) Flaeche.CaptureMouse();
        e.Handled = true;
    }

    private void Flaeche_MouseMove(object sender, MouseEventArgs e)
    {
        if (_modus == Modus.Keiner || _gewaehlt is null || e.LeftButton != MouseButtonState.Pressed) return;
        var p = e.GetPosition(Flaeche);
        // Deltas are in design points, i.e. screen distance divided by the zoom. Example: at 200 %
        // a 40-pixel drag is 20 points.
        double dx = (p.X - _start.X) / _zoom, dy = (p.Y - _start.Y) / _zoom;
        var el = _gewaehlt;

        switch (_modus)
        {
            case Modus.Verschieben:
                el.X = Math.Round(_startX + dx, 1);
                el.Y = Math.Round(_startY + dy, 1);
                break;

            case Modus.Skalieren:
                // Mausbewegung in das innere Koordinatensystem des Elements drehen.
                double c = -el.Drehung * Math.PI / 180;
                // Turns the delta by minus the element's angle into its own axes. Example: at 90°
                // a purely downward drag (0, 10) gives ix 10 and iy 0, so it widens the element.
                double ix = dx * Math.Cos(c) - dy * Math.Sin(c);
                double iy = dx * Math.Sin(c) + dy * Math.Cos(c);
                if (el.Art == ElementArt.Text)
                {
                    // Schrift: Ziehen am Griff skaliert die Schrifthöhe im Verhältnis zur Textbreite.
                    double breite = _startBreiteText;
                    // The factor is the new text width over the starting width, floored at 0.05,
                    // and the result is clamped to 8..600. Example: width 200, ix +50 → factor
                    // 1.25, so font 48 becomes 60.
                    double f = breite > 0 ? Math.Max(0.05, (breite + ix) / breite) : 1;
                    el.Schrifthoehe = Math.Round(Math.Clamp(_startSchrift * f, 8, 600), 1);
                    break;
                }
                // Left corners (0, 3) widen the element when dragged left; top corners (0, 1) make
                // it taller when dragged up. Catalogue signs and symbols keep their starting
                // aspect ratio and have a minimum of 10 instead of 4 and 2.
                bool links = _ecke == 0 || _ecke == 3;
                bool oben = _ecke == 0 || _ecke == 1;
                bool unverzerrt = el.Art is ElementArt.Katalog or ElementArt.Sinnbild;
                double neueBreite = Math.Max(unverzerrt ? 10 : 4,
                    _startBreite + (links ? -ix : ix));
                double neueHoehe = unverzerrt
                    ? Math.Max(10, _startHoehe * neueBreite / Math.Max(1, _startBreite))
                    : Math.Max(2, _startHoehe + (oben ? -iy : iy));
                el.Breite = Math.Round(neueBreite, 1);
                el.Hoehe = Math.Round(neueHoehe, 1);
                // For left or top corners the opposite edge stays fixed because X or Y moves.
                // Example: a 100 × 50 symbol dragged at corner 0 by ix −20 becomes 120 × 60, with
                // X 20 further left and Y 10 higher.
                if (links) el.X = Math.Round(_startX + _startBreite - el.Breite, 1);
                if (oben) el.Y = Math.Round(_startY + _startHoehe - el.Hoehe, 1);
                break;

            case Modus.Drehen:
                var box = EntwurfGeometrie.Box(el, _messer);
                var mitte = ZuBild(box.MitteX, box.MitteY);
                // Angle of the pointer around the box centre plus 90, so a pointer straight above
                // the centre gives 0°. Shift snaps to 15° steps, and the loops fold the result
                // into (−180, 180], e.g. 270 → −90.
                double grad = Math.Atan2(p.Y - mitte.Y, p.X - mitte.X) * 180 / Math.PI + 90;
                grad = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? Math.Round(grad / 15) * 15 : Math.Round(grad);
                while (grad > 180) grad -= 360;
                while (grad <= -180) grad += 360;
                el.Drehung = grad;
                break;
        }
        // During a drag the panel updates at once and the preview redraw is coalesced by Planen.
        // The overlay is redrawn immediately so the handles follow the pointer; trimming waits
        // until the mouse is released.
        _geaendert = true;
        EigenschaftenLaden();
        Planen();
        UeberlagerungAktualisieren();
    }

    private void Flaeche_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Only an active gesture ends here, so a press that selected nothing does no further work.
        if (_modus == Modus.Keiner) return;
        _modus = Modus.Keiner;
        Flaeche.ReleaseMouseCapture();
        // Trimming runs once at the end of the gesture, followed by an immediate full redraw.
        EntwurfGeometrie.Zuschneiden(_entwurf, _messer);
        EigenschaftenLaden();
        Neuzeichnen();
    }

    /// <summary>
    /// Die Pfeiltasten verschieben das gewählte Element, mit Shift um zehn Einheiten; Esc hebt die
    /// Auswahl auf, Entf löscht das Element. In den Eingabefeldern bleiben die Tasten dort.
    /// </summary>
    private void Fenster_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys pressed inside a text box, combo box or the slider are left alone, so arrows and
        // Delete keep their usual meaning there.
        if (Keyboard.FocusedElement is TextBox or ComboBox or Slider) return;
        if (_gewaehlt is not { } el) return;
        int schritt = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
        switch (e.Key)
        {
            case Key.Left: el.X -= schritt; break;
            case Key.Right: el.X += schritt; break;
            case Key.Up: el.Y -= schritt; break;
            case Key.Down: el.Y += schritt; break;
            // Escape and Delete mark the key handled and return before the move follow-up; Delete
            // goes through Entfernen_Click, which redraws itself.
            case Key.Escape: Waehle(null); e.Handled = true; return;
            case Key.Delete: Entfernen_Click(this, e); e.Handled = true; return;
            default: return;
        }
        // Arrow moves are not rounded, so X and Y keep whatever decimals they already had.
        e.Handled = true;
        _geaendert = true;
        EntwurfGeometrie.Zuschneiden(_entwurf, _messer);
        EigenschaftenLaden();
        Neuzeichnen();
    }

    // ================= Elemente: bearbeiten =================

    private void Waehle(EntwurfElement? el)
    {
        // Every selection change goes through here so the panel, the overlay and the layer list
        // stay in step. It does not regenerate the SVG.
        _gewaehlt = el;
        EigenschaftenLaden();
        UeberlagerungAktualisieren();
        EbenenAuswahl();
    }

    private void MerkeTextBreite()
    {
        // Only a text element records a width; for other kinds the old value stays and goes
        // unused.
        if (_gewaehlt is not { Art: ElementArt.Text } t) return;
        _startBreiteText = EntwurfGeometrie.Groesse(t, _messer).Breite;
    }

    /// <summary>
    /// Z rounds to one decimal with a comma, 12.34 → "12,3". Zahl turns commas into dots and parses
    /// with the invariant culture, so "12,5" and "12.5" both give 12.5.
    /// </summary>
    private static string Z(double v) => Math.Round(v, 1).ToString("0.#", De);
    private static bool Zahl(string text, out double wert)
        => double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float,
               CultureInfo.InvariantCulture, out wert);

    /// <summary>
    /// Zeigt die Werte in den Eingabefeldern. Solange das Feld gerade selbst getippt wird, bleibt
    /// es unangetastet: Das Neurenden löste sonst nach jedem Tastendruck aus und verschluckte die
    /// Eingabe.
    /// </summary>
    private void EigenschaftenLaden()
    {
        // _laedt is raised for the whole method and reset in finally, so neither the early return
        // nor an exception can leave the handlers muted.
        _laedt = true;
        try
        {
            NameFeld.Text = _entwurf.Name;
            if (GruppeFeld.Text != _entwurf.Gruppe) GruppeFeld.Text = _entwurf.Gruppe;
            // Form, border, position and alignment are cast between enum values and item indices,
            // so each combo box must list its enum's values in enum order.
            FormFeld.SelectedIndex = (int)_entwurf.Form;
            ZusatzFeld.IsChecked = _entwurf.Zusatz;
            GrundWeiss.IsChecked = _entwurf.Hintergrund == EntwurfFarbe.Weiß;
            GrundGelb.IsChecked = _entwurf.Hintergrund == EntwurfFarbe.Gelb;
            GrundBlau.IsChecked = _entwurf.Hintergrund == EntwurfFarbe.Blau;
            SchriftfarbeText.Text = _entwurf.Hintergrund == EntwurfFarbe.Blau
                ? "Schrift und Sinnbilder: weiß" : "Schrift und Sinnbilder: schwarz";
            RandFeld.SelectedIndex = (int)_entwurf.Rand;
            if (!MinBreite.IsKeyboardFocused) MinBreite.Text = Z(_entwurf.MindestBreite);
            if (!MinHoehe.IsKeyboardFocused) MinHoehe.Text = Z(_entwurf.MindestHoehe);

            ElementKasten.Visibility = _gewaehlt is null ? Visibility.Collapsed : Visibility.Visible;
            // With no selection the element panel is collapsed and nothing below it is filled.
            if (_gewaehlt is not { } el) return;

            ElementTitel.Text = el.Art switch
            {
                ElementArt.Text => "Text",
                ElementArt.Sinnbild => "Sinnbild: " + (_piktogramme.Finde(el.Quelle)?.Name ?? el.Quelle),
                ElementArt.Katalog => "Zeichen " + el.Quelle,
                ElementArt.Pfeil => "Pfeil",
                ElementArt.Streifen => "Diagonalstrich",
                _ => "Balken",
            };
            TextBereich.Visibility = el.Art == ElementArt.Text ? Visibility.Visible : Visibility.Collapsed;
            // Die manuelle Skalierung ist bei automatisch ausgefüllten Flächen wirkungslos
            // und verdeckt nur die Linienlänge des Streifens: ausblenden.
            MassBereich.Visibility = el.Art == ElementArt.Text
                || (el.Art == ElementArt.Streifen && el.Lage != ElementLage.Frei)
                ? Visibility.Collapsed : Visibility.Visible;
            UmfaerbenFeld.Visibility = el.Art == ElementArt.Sinnbild ? Visibility.Visible : Visibility.Collapsed;
            StreifenBereich.Visibility = el.Art == ElementArt.Streifen ? Visibility.Visible : Visibility.Collapsed;
            bool streifen = el.Art is ElementArt.Streifen or ElementArt.Balken;
            LageBereich.Visibility = streifen ? Visibility.Visible : Visibility.Collapsed;
            LageFeld.SelectedIndex = (int)el.Lage;
            // „Frei“ gibt es für beide; Streifen kennen dazu die Flächen, Balken nur die Mittellinie.
            for (int i = 0; i < LageFeld.Items.Count; i++)
                ((ComboBoxItem)LageFeld.Items[i]).Visibility = i == 0 || (el.Art == ElementArt.Streifen ? i <= 3 : i == 4)
                    ? Visibility.Visible : Visibility.Collapsed;
            // The "Bis zum Rahmen" option is shown only for a stripe or bar in the free position.
            RahmenFeld.Visibility = streifen && el.Lage == ElementLage.Frei
                ? Visibility.Visible : Visibility.Collapsed;
            // On the centre line a bar's height is its line thickness, so the label changes to say
            // that.
            MassBeschriftung.Text = el.Art == ElementArt.Balken && el.Lage == ElementLage.Mittellinie
                ? "Dicke der Linie (Höhe)" : "Breite × Höhe";
            if (!StrichFeld.IsKeyboardFocused) StrichFeld.Text = Z(el.Strichbreite);
            GespiegeltFeld.IsChecked = el.Gespiegelt;
            RahmenFeld.IsChecked = el.BisZumRahmen;
            if (!TextFeld.IsKeyboardFocused) TextFeld.Text = el.Text;
            if (!SchriftFeld.IsKeyboardFocused) SchriftFeld.Text = Z(el.Schrifthoehe);
            FettFeld.IsChecked = el.Fett;
            SchmalFeld.IsChecked = el.Schmal;
            AusrichtungFeld.SelectedIndex = (int)el.Ausrichtung;
            if (!BreiteFeld.IsKeyboardFocused) BreiteFeld.Text = Z(el.Breite);
            if (!HoeheFeld.IsKeyboardFocused) HoeheFeld.Text = Z(el.Hoehe);
            UmfaerbenFeld.IsChecked = el.Umfaerben;
            if (!DrehungFeld.IsKeyboardFocused) DrehungFeld.Text = Z(el.Drehung);
        }
        finally { _laedt = false; }
    }

    /// <summary>
    /// Shared tail of the panel edits: mark the design changed, trim it, redraw now. It does not
    /// reload the panel, so callers that changed a displayed value call EigenschaftenLaden
    /// themselves.
    /// </summary>
    private void Geaendert()
    {
        _geaendert = true;
        EntwurfGeometrie.Zuschneiden(_entwurf, _messer);
        Neuzeichnen();
    }

    // ================= Ebenen =================

    /// <summary>
    /// Name für die Ebenenliste: Sinnbilder mit ihrem Namen, Zeichen mit ihrer Nummer.
    /// </summary>
    private string EbenenText(EntwurfElement e)
    {
        // Turns line breaks into spaces and keeps at most 26 characters plus an ellipsis, e.g. a
        // 30-character text shows its first 26.
        static string Kurz(string t)
        {
            t = t.Replace('\n', ' ').Trim();
            return t.Length <= 26 ? t : t[..26] + "…";
        }
        return e.Art switch
        {
            ElementArt.Text => "Text: " + Kurz(e.Text),
            ElementArt.Sinnbild => "Sinnbild: " + (_piktogramme.Finde(e.Quelle)?.Name ?? e.Quelle),
            ElementArt.Katalog => "Zeichen " + e.Quelle,
            ElementArt.Pfeil => "Pfeil",
            ElementArt.Streifen => "Diagonalstrich" + LageText(e),
            _ => "Balken" + LageText(e),
        };
    }

    private static string LageText(EntwurfElement e) => e.Lage switch
    {
        ElementLage.Komplett => " (ganzes Schild)",
        ElementLage.UntereHaelfte => " (untere Hälfte)",
        ElementLage.ObereHaelfte => " (obere Hälfte)",
        ElementLage.Mittellinie => " (Mittellinie)",
        _ => "",
    };

    /// <summary>
    /// Ebenenliste neu aus dem Entwurf. Die Liste zeigt zuoberst, was im Schild zuoberst liegt:
    /// die Zeichnungsreihenfolge wird umgedreht; ganz oben also das zuletzt hinzugefügte Element.
    /// Neu geschrieben wird die Liste nur, wenn sich wirklich etwas geändert hat: Während ein
    /// Element gezogen wird, läuft die Liste sonst unter dem Finger ihre Auswahl kaputt.
    /// </summary>
    private void EbenenAktualisieren()
    {
        // Elemente is drawn first to last, so reversing it puts the element that lies on top at
        // the head of the list.
        var neu = _entwurf.Elemente.AsEnumerable().Reverse()
            .Select(e => new EbeneEintrag(e, EbenenText(e))).ToList();
        // Entries are compared by element reference and label. An unchanged list keeps its
        // ItemsSource and therefore its current selection.
        if (neu.Count == _ebenen.Count
            && neu.Zip(_ebenen).All(z => z.First.Element == z.Second.Element && z.First.Text == z.Second.Text))
            return;
        _ebenen = neu;
        // The previous value of _laedt is restored instead of being cleared, so an outer caller
        // that set it stays muted.
        bool zuvor = _laedt;
        _laedt = true;
        EbenenListe.ItemsSource = _ebenen;
        // Setting ItemsSource and SelectedItem raises SelectionChanged; _laedt makes
        // Ebenen_SelectionChanged ignore it.
        EbenenListe.SelectedItem = _ebenen.FirstOrDefault(x => x.Element == _gewaehlt);
        _laedt = zuvor;
    }

    /// <summary>Die Liste dem gewählten Element nachziehen (ohne die Auswahl zurückzusenden).</summary>
    private void EbenenAuswahl()
    {
        bool zuvor = _laedt;
        _laedt = true;
        EbenenListe.SelectedItem = _ebenen.FirstOrDefault(x => x.Element == _gewaehlt);
        _laedt = zuvor;
    }

    private void Ebenen_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_laedt) return;
        // A pick by the user selects that element unless it is already selected, and hands focus
        // back to the canvas so the keyboard shortcuts act on it.
        if (EbenenListe.SelectedItem is EbeneEintrag ebene && ebene.Element != _gewaehlt)
        {
            Waehle(ebene.Element);
            Flaeche.Focus();
        }
    }

    private void Lage_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The combo box index maps directly onto ElementLage. Index −1 during a reset is ignored,
        // and so is picking the current position.
        if (_laedt || _gewaehlt is not { } el || LageFeld.SelectedIndex < 0) return;
        var lage = (ElementLage)LageFeld.SelectedIndex;
        if (lage == el.Lage) return;
        // Von einer festen Lage auf „Frei“: Das Element bekommt die Fläche, die es bisher
        // automatisch belegt hat.
        if (el.Lage != ElementLage.Frei && lage == ElementLage.Frei)
        {
            // Uses _flaeche from the last redraw. Width and height are floored at 10 and 4 so the
            // free element stays visible.
            var box = EntwurfGeometrie.AutoFlaeche(_entwurf, el, _flaeche).Flaeche;
            el.X = Math.Round(box.X, 1);
            el.Y = Math.Round(box.Y, 1);
            el.Breite = Math.Round(Math.Max(10, box.Breite), 1);
            el.Hoehe = Math.Round(Math.Max(4, box.Hoehe), 1);
        }
        // Example: a bar 220 × 50 switched to the centre line gets height 8, while one 6 high
        // keeps 6.
        el.Lage = lage;
        // Mittellinie: Der Balken liegt auf der Achse und erhält eine Dicke.
        if (lage == ElementLage.Mittellinie && el.Hoehe > 40) el.Hoehe = 8;
        Geaendert();
        // The panel is reloaded because the element's position, its size and the visible fields
        // all depend on Lage.
        EigenschaftenLaden();
        UeberlagerungAktualisieren();
    }

    // ---------- Seite und Entwurf ----------

    private void Name_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_laedt) return;
        // The name only appears in the title, so no redraw is done here.
        _entwurf.Name = NameFeld.Text;
        _geaendert = true;
        Titelzeile();
    }

    private void Zusatz_Changed(object sender, RoutedEventArgs e)
    {
        if (_laedt) return;
        // Zusatz is stored without trimming or redrawing; it is saved as part of the design.
        _entwurf.Zusatz = ZusatzFeld.IsChecked == true;
        _geaendert = true;
    }

    private void Grund_Checked(object sender, RoutedEventArgs e)
    {
        if (_laedt) return;
        // Checked fires only for the button that became checked. All three buttons are read, and
        // white is the fallback.
        _entwurf.Hintergrund = GrundBlau.IsChecked == true ? EntwurfFarbe.Blau
            : GrundGelb.IsChecked == true ? EntwurfFarbe.Gelb : EntwurfFarbe.Weiß;
        // Die Randfarbe folgt dem Hintergrund, solange sie noch der Voreinstellung entspricht;
        // eine bewusst gewählte Randfarbe bleibt.
        var randUrspruenglich = _entwurf.Form == EntwurfForm.AusfahrtAutobahn ? EntwurfRand.Weiß : EntwurfRand.Schwarz;
        // Example: a rectangle with a black border switched to blue gets a yellow border, and
        // switched back to white or yellow it returns to black. A motorway exit table uses white
        // as its default instead.
        if (_entwurf.Hintergrund == EntwurfFarbe.Blau && _entwurf.Rand == randUrspruenglich)
            _entwurf.Rand = EntwurfRand.Gelb;
        else if (_entwurf.Hintergrund != EntwurfFarbe.Blau && _entwurf.Rand == EntwurfRand.Gelb)
            _entwurf.Rand = randUrspruenglich;
        // The combo box is set under _laedt so Rand_Changed does not redraw a second time.
        _laedt = true;
        RandFeld.SelectedIndex = (int)_entwurf.Rand;
        _laedt = false;
        SchriftfarbeText.Text = _entwurf.Hintergrund == EntwurfFarbe.Blau
            ? "Schrift und Sinnbilder: weiß" : "Schrift und Sinnbilder: schwarz";
        Geaendert();
    }

    private void Form_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_laedt || FormFeld.SelectedIndex < 0) return;
        var form = (EntwurfForm)FormFeld.SelectedIndex;
        if (form == _entwurf.Form) return;
        // „Zusätzliches Zeichen“ folgt dem Wechsel zum oder vom Rechteck.
        bool warRechteck = _entwurf.Form == EntwurfForm.Rechteck;
        _entwurf.Form = form;
        // Reads as (form is Rechteck) != warRechteck, which is true only when the change enters or
        // leaves the rectangle. Example: Quadrat → Kreis leaves Zusatz alone, while Kreis →
        // Rechteck turns it on.
        if (form == EntwurfForm.Rechteck != warRechteck)
        {
            _entwurf.Zusatz = form == EntwurfForm.Rechteck;
            _laedt = true;
            ZusatzFeld.IsChecked = _entwurf.Zusatz;
            _laedt = false;
        }
        // Die Autobahn-Ausfahrtstafel bekommt ihren eigenen Rand: auf Blau gelb, sonst weiß.
        if (form == EntwurfForm.AusfahrtAutobahn)
        {
            _entwurf.Rand = _entwurf.Hintergrund == EntwurfFarbe.Blau ? EntwurfRand.Gelb : EntwurfRand.Weiß;
            _laedt = true;
            RandFeld.SelectedIndex = (int)_entwurf.Rand;
            _laedt = false;
        }
        Geaendert();
        // The sign surface can move with a new shape, so the view scrolls back to it.
        ZeigeSchild();
    }

    private void Rand_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_laedt || RandFeld.SelectedIndex < 0) return;
        // The cast relies on RandFeld listing the EntwurfRand values in enum order.
        _entwurf.Rand = (EntwurfRand)RandFeld.SelectedIndex;
        Geaendert();
    }

    private void Mindestgroesse_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_laedt) return;
        // A value that does not parse or is below 20 is ignored and the old minimum stays; the
        // redraw runs anyway.
        if (Zahl(MinBreite.Text, out var b) && b >= 20) _entwurf.MindestBreite = b;
        if (Zahl(MinHoehe.Text, out var h) && h >= 20) _entwurf.MindestHoehe = h;
        Geaendert();
    }

    // ---------- Element ----------

    private void ElementText_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_laedt || _gewaehlt is not { Art: ElementArt.Text } el) return;
        el.Text = TextFeld.Text;
        Geaendert();
    }

    private void ElementZahl_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_laedt || _gewaehlt is not { } el) return;
        if (sender is not TextBox feld || !Zahl(feld.Text, out var wert)) return;
        // Each field has its own floor: stroke width and font height at least 4, width and height
        // at least 1, rotation any value. A rejected value returns before any redraw.
        if (feld == StrichFeld && wert >= 4) el.Strichbreite = wert;
        else if (feld == SchriftFeld && wert >= 4) el.Schrifthoehe = wert;
        else if (feld == DrehungFeld) el.Drehung = wert;
        else if (feld == BreiteFeld && wert >= 1)
        {
            // The ratio is taken before the new value is stored, and the lock applies only to
            // catalogue signs and symbols. Example: 100 × 50 with width typed as 150 → height 75;
            // the other field is updated under _laedt so it does not re-enter this handler.
            double seite = el.Hoehe > 0 ? el.Breite / el.Hoehe : 1;
            el.Breite = wert;
            if (VerhaeltnisFeld.IsChecked == true && el.Art is ElementArt.Katalog or ElementArt.Sinnbild)
            {
                el.Hoehe = Math.Round(wert / seite, 1);
                _laedt = true; HoeheFeld.Text = Z(el.Hoehe); _laedt = false;
            }
        }
        else if (feld == HoeheFeld && wert >= 1)
        {
            double seite = el.Hoehe > 0 ? el.Breite / el.Hoehe : 1;
            el.Hoehe = wert;
            if (VerhaeltnisFeld.IsChecked == true && el.Art is ElementArt.Katalog or ElementArt.Sinnbild)
            {
                el.Breite = Math.Round(wert * seite, 1);
                _laedt = true; BreiteFeld.Text = Z(el.Breite); _laedt = false;
            }
        }
        else return;
        Geaendert();
    }

    private void ElementOption_Changed(object sender, RoutedEventArgs e)
    {
        if (_laedt || _gewaehlt is not { } el) return;
        // All option boxes are read at once, whichever one fired. Boxes hidden for this kind
        // simply hold the values EigenschaftenLaden put in them.
        el.Fett = FettFeld.IsChecked == true;
        el.Schmal = SchmalFeld.IsChecked == true;
        el.Umfaerben = UmfaerbenFeld.IsChecked == true;
        el.Gespiegelt = GespiegeltFeld.IsChecked == true;
        el.BisZumRahmen = RahmenFeld.IsChecked == true;
        Geaendert();
    }

    private void ElementAuswahl_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_laedt || _gewaehlt is not { } el || AusrichtungFeld.SelectedIndex < 0) return;
        el.Ausrichtung = (TextAusrichtung)AusrichtungFeld.SelectedIndex;
        Geaendert();
    }

    private void Drehen_Click(object sender, RoutedEventArgs e)
    {
        // The angle comes from the button's Tag. 0 resets, and any other value is added and folded
        // into (−180, 180], e.g. 170 + 90 → −100. The panel is reloaded so DrehungFeld shows the
        // new angle.
        if (_gewaehlt is null || sender is not Button { Tag: string t } || !int.TryParse(t, out var grad)) return;
        _gewaehlt.Drehung = grad == 0 ? 0 : Normal(_gewaehlt.Drehung + grad);
        EigenschaftenLaden();
        Geaendert();
    }

    private static double Normal(double grad)
    {
        while (grad > 180) grad -= 360;
        while (grad <= -180) grad += 360;
        return grad;
    }

    /// <summary>Mitte der anderen Element-Boxen bzw. des Schilds (für das Mittigen-Kommando).</summary>
    private Point MitteDerAnderen(EntwurfElement nicht)
    {
        // Uses the centre of the box that EntwurfGeometrie.Inhalt gives for all other elements, or
        // the sign centre when there is no other element.
        var inhalt = EntwurfGeometrie.Inhalt(_entwurf.Elemente.Where(x => x != nicht), _messer);
        return inhalt is { } b ? new Point(b.MitteX, b.MitteY) : MitteDesSchilds();
    }

    private void MittigX_Click(object sender, RoutedEventArgs e)
    {
        if (_gewaehlt is not { } el) return;
        var box = EntwurfGeometrie.Box(el, _messer);
        // Moves the box so its centre lands on that point horizontally; Y is unchanged. MittigY
        // does the same vertically.
        el.X = Math.Round(MitteDerAnderen(el).X - box.Breite / 2, 1);
        EigenschaftenLaden();
        Geaendert();
    }

    private void MittigY_Click(object sender, RoutedEventArgs e)
    {
        if (_gewaehlt is not { } el) return;
        var box = EntwurfGeometrie.Box(el, _messer);
        el.Y = Math.Round(MitteDerAnderen(el).Y - box.Hoehe / 2, 1);
        EigenschaftenLaden();
        Geaendert();
    }

    private void NachVorn_Click(object sender, RoutedEventArgs e)
    {
        if (_gewaehlt is not { } el) return;
        // List order is draw order: moving an element to the end puts it on top, and index 0 puts
        // it below all others.
        _entwurf.Elemente.Remove(el);
        _entwurf.Elemente.Add(el);
        Geaendert();
    }

    private void NachHinten_Click(object sender, RoutedEventArgs e)
    {
        if (_gewaehlt is not { } el) return;
        _entwurf.Elemente.Remove(el);
        _entwurf.Elemente.Insert(0, el);
        Geaendert();
    }

    private void Duplizieren_Click(object sender, RoutedEventArgs e)
    {
        if (_gewaehlt is not { } el) return;
        // The copy comes from Kopie on a temporary design that holds just this element. It is
        // offset by 20 points each way, added on top and then selected.
        var kopie = new SchildEntwurf { Elemente = { el } }.Kopie().Elemente[0];
        kopie.X += 20; kopie.Y += 20;
        _entwurf.Elemente.Add(kopie);
        Waehle(kopie);
        Geaendert();
    }

    private void Entfernen_Click(object sender, RoutedEventArgs e)
    {
        if (_gewaehlt is null) return;
        // The selection is cleared before the redraw so the overlay never refers to the removed
        // element.
        _entwurf.Elemente.Remove(_gewaehlt);
        Waehle(null);
        Geaendert();
    }

    // ================= Bibliothek: speichern, öffnen, exportieren =================

    private void Status(string text) => StatusText.Text = text;

    /// <summary>
    /// Liste der gespeicherten Schilder und der Gruppen neu füllen; die Auswahl und der getippte
    /// Gruppenname bleiben erhalten.
    /// </summary>
    private void GespeichertAktualisieren()
    {
        // Remembers the selected number. After the rebuild the entry with that number is selected
        // again, or none if it no longer exists.
        var gewaehlt = (GespeichertListe.SelectedItem as GespeichertesSchild)?.Nr;
        var teile = _bibliothek.Lade().Select(z => new GespeichertesSchild(z.Nr, z.Nr + " · " + z.Bezeichnung)).ToList();
        GespeichertListe.ItemsSource = teile;
        GespeichertListe.SelectedItem = teile.FirstOrDefault(z => z.Nr == gewaehlt);

        // Group suggestions are the groups of all saved designs plus "Eigene Schilder", without
        // duplicates and sorted.
        var gruppen = _bibliothek.Lade().Select(z => z.Gruppe).Append("Eigene Schilder").Distinct().Order().ToList();
        // Text is saved and put back around the ItemsSource change so a typed group name survives
        // it.
        var tippe = GruppeFeld.Text;
        GruppeFeld.ItemsSource = gruppen;
        GruppeFeld.Text = tippe;
    }

    private void EntwurfLaden(SchildEntwurf entwurf)
    {
        // Swaps in the design and clears the selection and the changed flag before the panel and
        // the preview are rebuilt from it.
        _entwurf = entwurf;
        _gewaehlt = null;
        _geaendert = false;
        EigenschaftenLaden();
        Neuzeichnen();
        ZeigeSchild();
    }

    /// <summary>Bildausschnitt auf die Schildfläche vor dem Zeichenbereich schieben.</summary>
    private void ZeigeSchild()
        => Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            // Queued at Loaded priority so it runs after layout has applied the new canvas size.
            // It leaves 40 pixels before the sign's top left corner.
            Rollbereich.ScrollToHorizontalOffset(Math.Max(0, (_flaeche.X + Umgebung) * _zoom - 40));
            Rollbereich.ScrollToVerticalOffset(Math.Max(0, (_flaeche.Y + Umgebung) * _zoom - 40));
        });

    private bool VerwerfenOk()
    {
        // An unchanged or empty design can be dropped without asking.
        if (!_geaendert || _entwurf.Elemente.Count == 0) return true;
        var antwort = MessageBox.Show(this, "Das Schild wurde geändert. In den Katalog übernehmen?",
            "Verkehrsschild-Designer", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // Cancel keeps the design and No discards it. Yes discards it only if Speichern succeeds.
        return antwort != MessageBoxResult.Cancel && (antwort != MessageBoxResult.Yes || Speichern());
    }

    private void Neu_Click(object sender, RoutedEventArgs e)
    {
        if (VerwerfenOk()) EntwurfLaden(NeuerEntwurf());
    }

    private void Oeffnen_Click(object sender, RoutedEventArgs e)
    {
        if (GespeichertListe.SelectedItem is not GespeichertesSchild teil)
        {
            Status("Erst ein gespeichertes Schild in der Liste wählen.");
            return;
        }
        // The check for unsaved changes comes after the selection check, so a missing selection
        // never opens the dialog.
        if (!VerwerfenOk()) return;
        if (_bibliothek.LadeEntwurf(teil.Nr) is not { } entwurf)
        {
            Status("Der Entwurf lässt sich nicht lesen.");
            return;
        }
        EntwurfLaden(entwurf);
        Status(teil.Nr + " geöffnet.");
    }

    private void Loeschen_Click(object sender, RoutedEventArgs e)
    {
        if (GespeichertListe.SelectedItem is not GespeichertesSchild teil)
        {
            Status("Erst ein gespeichertes Schild in der Liste wählen.");
            return;
        }
        // No is the default button, so Enter does not delete.
        if (MessageBox.Show(this, teil.Anzeige + " wirklich löschen?\n\nPfosten, die dieses Zeichen tragen, zeigen es danach nicht mehr an.",
                "Verkehrsschild-Designer", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes) return;
        _bibliothek.Loesche(teil.Nr);
        bool warOffen = _entwurf.Id == teil.Nr;
        // Uebernehmen reloads the catalogue designs and notifies the owner before the saved list
        // is rebuilt without the deleted entry.
        Uebernehmen();
        GespeichertAktualisieren();
        if (warOffen)
        {
            // Der offene Entwurf gehört nicht mehr zu der gelöschten Nummer.
            _entwurf.Id = "";
            Titelzeile();
        }
        Status(teil.Nr + " gelöscht.");
    }

    private bool Speichern()
    {
        // An empty design is refused with a message, and false tells VerwerfenOk to keep it.
        if (_entwurf.Elemente.Count == 0)
        {
            MessageBox.Show(this, "Das Schild ist noch leer.",
                "Verkehrsschild-Designer", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        // A blank name becomes "Neues Schild" and a blank group "Eigene Schilder", and the group
        // is trimmed. Setting NameFeld raises Name_TextChanged, which writes the same name back.
        if (string.IsNullOrWhiteSpace(_entwurf.Name))
        {
            _entwurf.Name = "Neues Schild";
            NameFeld.Text = _entwurf.Name;
        }
        if (string.IsNullOrWhiteSpace(_entwurf.Gruppe)) _entwurf.Gruppe = "Eigene Schilder";
        _entwurf.Gruppe = _entwurf.Gruppe.Trim();
        try
        {
            // Redraws first so _svg is generated from the final design before it is stored with
            // it.
            Neuzeichnen();
            var eintrag = _bibliothek.Speichere(_entwurf, _svg);
            // The changed flag is cleared before the title is rebuilt, and the saved entry is
            // selected by the number Speichere returned.
            _geaendert = false;
            Uebernehmen();
            GespeichertAktualisieren();
            GespeichertListe.SelectedItem = (GespeichertListe.ItemsSource as IEnumerable<GespeichertesSchild>)
                ?.FirstOrDefault(z => z.Nr == eintrag.Nr);
            Titelzeile();
            double kb = System.Text.Encoding.UTF8.GetByteCount(_svg) / 1024.0;
            Status($"Gespeichert als {eintrag.Nr} ({kb:0.#} KB) – im Katalog unter „Designer-Zeichen“.");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught and shown; returning false makes VerwerfenOk
            // keep the design.
            MessageBox.Show(this, "Speichern nicht möglich: " + ex.Message,
                "Verkehrsschild-Designer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    private void Uebernehmen()
    {
        // Reloads the designs in the sign catalogue so saved or deleted signs show there, then
        // tells the owner.
        _katalog.ReloadDesigns();
        _gespeichert?.Invoke();
    }

    private void Speichern_Click(object sender, RoutedEventArgs e) => Speichern();

    // ================= Export =================

    private string DateiName()
    {
        // Every character that is invalid in a file name becomes an underscore, e.g. "A/B" →
        // "A_B"; a blank name gives "Schild".
        string roh = string.IsNullOrWhiteSpace(_entwurf.Name) ? "Schild" : _entwurf.Name;
        foreach (char c in Path.GetInvalidFileNameChars()) roh = roh.Replace(c, '_');
        return roh;
    }

    private void SvgExport_Click(object sender, RoutedEventArgs e)
    {
        // Redraws first so the exported text matches the current design.
        Neuzeichnen();
        var feld = new SaveFileDialog { Filter = "SVG-Grafik (*.svg)|*.svg", FileName = DateiName() + ".svg", DefaultExt = ".svg" };
        if (feld.ShowDialog(this) != true) return;
        // Written as UTF-8 without a byte order mark.
        File.WriteAllText(feld.FileName, _svg, new System.Text.UTF8Encoding(false));
        Status("SVG gespeichert: " + feld.FileName);
    }

    private void PngExport_Click(object sender, RoutedEventArgs e)
    {
        Neuzeichnen();
        var feld = new SaveFileDialog { Filter = "PNG-Bild (*.png)|*.png", FileName = DateiName() + ".png", DefaultExt = ".png" };
        if (feld.ShowDialog(this) != true) return;
        // Renders the current SVG at the sign's size. Null means rendering failed, and then no
        // file is created.
        var bild = SvgBild.Png(_svg, _flaeche.Breite, _flaeche.Hoehe, 1000);
        if (bild is null) { Status("Das Schild lässt sich nicht als Bild ausgeben."); return; }
        var kodierer = new PngBitmapEncoder();
        kodierer.Frames.Add(BitmapFrame.Create(bild));
        // The file is created only after rendering succeeded, and the stream is disposed when the
        // method ends.
        using var datei = File.Create(feld.FileName);
        kodierer.Save(datei);
        Status("PNG gespeichert: " + feld.FileName);
    }

    private void Fenster_Closing(object sender, CancelEventArgs e)
    {
        // Closing is cancelled when the user cancels the unsaved-changes question or the requested
        // save fails.
        if (!VerwerfenOk()) e.Cancel = true;
    }
}
