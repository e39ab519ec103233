/*
 * Shows a sign library as a scrollable panel of clickable tiles. With an empty search box it
 * builds collapsible sections: favourites, custom signs, designed signs (only when there are any),
 * special signs and one section per catalogue category; typed text replaces them with one flat
 * list of matches. Every change (search text, favourites, library custom-sign changes) goes
 * through Rebuild, which discards and recreates all tiles, so each section's open or closed state
 * is kept in fields and not on the controls. Tiles report double-clicks, context-menu commands and
 * drags through events, and leave placing, editing and saving to the host. The favourites lists
 * are the caller's own instances and are changed in place, followed by FavoritesChanged. Nothing
 * is shown until Initialize supplies the library.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Meltavo.VzPlan.App.Dialogs;
using Meltavo.VzPlan.App.Services;
using Meltavo.VzPlan.Core.Catalog;
using Meltavo.VzPlan.Core.Designer;
using Meltavo.VzPlan.Core.Plans;
using Meltavo.VzPlan.Core.Settings;

namespace Meltavo.VzPlan.App.Controls;

public partial class CatalogPanel : UserControl
{
    private static readonly Brush TileHover = new SolidColorBrush(Color.FromRgb(232, 240, 251));
    private static readonly Brush BadgeBrush = new SolidColorBrush(Color.FromRgb(47, 111, 192));
    /// <summary>
    /// TileWidth also sets the column count and width of the variant pop-up.
    /// </summary>
    private const double TileWidth = 66, ImageSize = 46;
    /// <summary>
    /// The catalogue search fetches one more hit than this limit, only to detect that the limit was
    /// exceeded.
    /// </summary>
    private const int MaxSearchResults = 200;

    /// <summary>
    /// One pop-up is reused for every variant group. StaysOpen is true, so it closes only in code:
    /// on the close timer, on Rebuild or when a drag starts. Relative placement makes its offsets
    /// count from this panel.
    /// </summary>
    private readonly Popup _variantPopup = new() { Placement = PlacementMode.Relative, AllowsTransparency = true, StaysOpen = true, PopupAnimation = PopupAnimation.Fade };
    /// <summary>
    /// The open delay is restarted on each hover, so the pop-up appears only after the pointer has
    /// rested 500 ms on a tile that has variants.
    /// </summary>
    private readonly DispatcherTimer _openTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// This grace period lets the pointer cross the gap from the tile into the pop-up without
    /// closing it.
    /// </summary>
    private readonly DispatcherTimer _closeTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
    /// <summary>
    /// The tile and group that a pending or open pop-up belongs to; the open-timer tick reads them.
    /// </summary>
    private FrameworkElement? _hoveredTile;
    private SignGroup? _hoveredGroup;
    /// <summary>
    /// Categories whose sections are open; this set and the flags below outlive Rebuild. Custom,
    /// designed and favourite sections start open, special signs start closed.
    /// </summary>
    private readonly HashSet<SignCategory> _expanded = [];
    private bool _customExpanded = true;
    private bool _designsExpanded = true;
    private bool _favoritesExpanded = true;
    private bool _specialsExpanded;
    private SignLibrary? _library;
    /// <summary>
    /// These hold the caller's list instances, so in-place edits here are seen by the caller.
    /// </summary>
    private List<string> _favorites = [];
    private List<FavoriteCombination> _combinations = [];

    public CatalogPanel()
    {
        InitializeComponent();
        // The timers are one-shot: each tick stops its own timer first.
        _openTimer.Tick += (_, _) => { _openTimer.Stop(); OpenVariantPopup(); };
        // Closes only if the pointer is on neither the hovered tile nor the pop-up content, so
        // moving back within 300 ms keeps it open.
        _closeTimer.Tick += (_, _) => { _closeTimer.Stop(); if (_hoveredTile?.IsMouseOver != true && _variantPopup.Child?.IsMouseOver != true) _variantPopup.IsOpen = false; };
    }

    /// <summary>
    /// Carries the sign reference that the tile stores in its Tag.
    /// </summary>
    public event Action<string>? SignActivated;
    /// <summary>
    /// The "New …" tile raises this with null instead of an existing sign.
    /// </summary>
    public event Action<CustomSign>? EditCustomSignRequested;
    public event Action<CustomSign>? DeleteCustomSignRequested;
    public event Action<string>? EditDesignRequested;
    public event Action<string>? DeleteDesignRequested;
    public event Action? FavoritesChanged;
    public event Action<FavoriteCombination>? CombinationActivated;
    public event Action<FavoriteCombination>? CombinationPlaceRequested;

    /// <summary>
    /// Rebuilds the whole panel, for use after the host has changed the shared favourite lists.
    /// </summary>
    public void RefreshFavorites()
    {
        Rebuild();
    }

    public void Initialize(SignLibrary library, List<string> favorites, List<FavoriteCombination> combinations)
    {
        _library = library;
        _favorites = favorites;
        _combinations = combinations;
        // Dispatcher.Invoke runs Rebuild on this control's UI thread, so the library may raise the
        // event from another thread.
        library.CustomSignsChanged += () => Dispatcher.Invoke(Rebuild);
        Rebuild();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Every keystroke rebuilds the panel.
        ClearSearchButton.Visibility = SearchBox.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        Rebuild();
    }

    private void ClearSearch_Click(object sender, RoutedEventArgs e)
    {
        // Clearing raises TextChanged, which rebuilds the section view; focus returns to the box
        // for new input.
        SearchBox.Clear();
        SearchBox.Focus();
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape is consumed only when there is text to clear, so an Escape in an empty box still
        // reaches other handlers.
        if (e.Key == Key.Escape && SearchBox.Text.Length > 0)
        {
            SearchBox.Clear();
            e.Handled = true;
        }
    }

    public void FocusSearch()
    {
        SearchBox.Focus();
        // Selecting all lets the next typed text replace the old search.
        SearchBox.SelectAll();
    }

    private void Rebuild()
    {
        if (_library == null) return;
        // The pop-up belongs to a tile that is about to be discarded.
        _variantPopup.IsOpen = false;
        ContentPanel.Children.Clear();
        // Trimming makes whitespace-only input show the section view.
        var search = SearchBox.Text.Trim();
        if (search.Length > 0)
        {
            // Example: 250 catalogue matches give 201 here, so the count exceeds 200, the hint is
            // shown and only 200 tiles are added.
            var hits = _library.Catalog.Search(search).Take(MaxSearchResults + 1).ToList();
            var customHits = _library.CustomSigns.Where(c => c.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase)).ToList();
            // Designs match on their label or on their number; the number is compared ordinally.
            var designHits = _library.DesignedSigns
                .Where(d => d.Bezeichnung.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                         || d.Nr.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
            var specialHits = SignLibrary.SpecialRefs.Select(_library.Resolve)
                .Where(i => i.Code.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                         || i.Title.Contains(search, StringComparison.CurrentCultureIgnoreCase)).ToList();
            var wrap = new WrapPanel();
            // Results run special, custom, designed, then catalogue signs; only the catalogue part
            // is capped.
            foreach (var sp in specialHits) wrap.Children.Add(CreateTile(sp.SignRef, sp.Code, sp.Title, null));
            foreach (var cs in customHits) wrap.Children.Add(CreateCustomTile(cs));
            foreach (var de in designHits) wrap.Children.Add(CreateDesignTile(de));
            foreach (var s in hits.Take(MaxSearchResults)) wrap.Children.Add(CreateTile(s.Code, s.Code, s.Code + " – " + s.Title, null));
            // The status line is always added: no hits, too many catalogue hits, or empty text.
            ContentPanel.Children.Add(new TextBlock
            {
                Margin = new Thickness(4, 2, 4, 4), Foreground = Brushes.Gray,
                Text = hits.Count + customHits.Count + designHits.Count + specialHits.Count == 0 ? "Keine Treffer."
                    : hits.Count > MaxSearchResults ? $"Mehr als {MaxSearchResults} Treffer – bitte genauer suchen." : ""
            });
            ContentPanel.Children.Add(wrap);
            return;
        }
        ContentPanel.Children.Add(CreateFavoritesSection());
        ContentPanel.Children.Add(CreateCustomSection());
        // Sections follow enum order for categories; categories without groups get no section.
        if (_library.DesignedSigns.Count > 0) ContentPanel.Children.Add(CreateDesignSection());
        ContentPanel.Children.Add(CreateSpecialsSection());
        foreach (var category in Enum.GetValues<SignCategory>())
        {
            var groups = _library.Catalog.Groups.Where(g => g.Category == category).ToList();
            if (groups.Count == 0) continue;
            ContentPanel.Children.Add(CreateSection(category, groups));
        }
    }

    /// <summary>
    /// The header counts all variants of the category, not its groups.
    /// </summary>
    private Expander CreateSection(SignCategory category, List<SignGroup> groups)
    {
        var expander = new Expander
        {
            Header = $"{SignCategories.DisplayName(category)} ({groups.Sum(g => g.Variants.Count)})",
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 2)
        };
        // Tiles are built on first opening only. This handler is attached before the tracking
        // handlers and before IsExpanded is set, so a remembered open category fills at once.
        expander.Expanded += (_, _) =>
        {
            if (expander.Content != null) return;
            var wrap = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            foreach (var group in groups)
            {
                var rep = group.Representative;
                // One tile per group, showing its representative; a variant badge and pop-up only
                // when the group has variants.
                wrap.Children.Add(CreateTile(rep.Code, rep.Code, rep.Code + " – " + rep.Title, group.HasVariants ? group : null));
            }
            expander.Content = wrap;
        };
        expander.Expanded += (_, _) => _expanded.Add(category);
        expander.Collapsed += (_, _) => _expanded.Remove(category);
        expander.IsExpanded = _expanded.Contains(category);
        return expander;
    }

    private Expander CreateSpecialsSection()
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        // The tile label is the code, the tooltip the title.
        foreach (var sr in SignLibrary.SpecialRefs.Select(_library!.Resolve))
            panel.Children.Add(CreateTile(sr.SignRef, sr.Code, sr.Title, null));
        var expander = new Expander
        {
            Header = $"Meltavo ({SignLibrary.SpecialRefs.Count})", IsExpanded = _specialsExpanded,
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 2), Content = panel
        };
        expander.Expanded += (_, _) => _specialsExpanded = true;
        expander.Collapsed += (_, _) => _specialsExpanded = false;
        return expander;
    }

    private Expander CreateCustomSection()
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        // Custom signs sort by name with culture-aware, case-insensitive order; the "New …" tile
        // always comes last.
        foreach (var sign in _library!.CustomSigns.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase))
            panel.Children.Add(CreateCustomTile(sign));
        panel.Children.Add(CreateAddCustomTile());
        var expander = new Expander
        {
            Header = $"Eigene Zeichen ({_library.CustomSigns.Count})", IsExpanded = _customExpanded,
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 2), Content = panel
        };
        expander.Expanded += (_, _) => _customExpanded = true;
        expander.Collapsed += (_, _) => _customExpanded = false;
        return expander;
    }

    private Expander CreateDesignSection()
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        // Sorted by Gruppe, then by Bezeichnung.
        foreach (var design in _library!.DesignedSigns.OrderBy(d => d.Gruppe, StringComparer.CurrentCulture).ThenBy(d => d.Bezeichnung, StringComparer.CurrentCulture))
            panel.Children.Add(CreateDesignTile(design));
        var expander = new Expander
        {
            Header = $"Designer-Zeichen ({_library.DesignedSigns.Count})", IsExpanded = _designsExpanded,
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 2), Content = panel
        };
        expander.Expanded += (_, _) => _designsExpanded = true;
        expander.Collapsed += (_, _) => _designsExpanded = false;
        return expander;
    }

    private FrameworkElement CreateDesignTile(DesignEintrag design)
    {
        // The tile keeps the favourite menu from CreateTile, which always assigns a context menu;
        // edit and delete are appended after a separator.
        var tile = CreateTile(SignLibrary.DesignRef(design.Nr), design.Bezeichnung, $"{design.Nr} – {design.Bezeichnung} ({design.Gruppe})", null);
        var edit = new MenuItem { Header = "Im Designer bearbeiten …" };
        // Design commands pass only the design number.
        edit.Click += (_, _) => EditDesignRequested?.Invoke(design.Nr);
        var delete = new MenuItem { Header = "Löschen" };
        delete.Click += (_, _) => DeleteDesignRequested?.Invoke(design.Nr);
        tile.ContextMenu!.Items.Add(new Separator());
        tile.ContextMenu.Items.Add(edit);
        tile.ContextMenu.Items.Add(delete);
        return tile;
    }

    private FrameworkElement CreateCustomTile(CustomSign sign)
    {
        // The menu commands pass the sign object itself.
        var tile = CreateTile(sign.SignRef, sign.Name, "Eigenes Zeichen: " + sign.Name, null);
        var edit = new MenuItem { Header = "Bearbeiten …" };
        edit.Click += (_, _) => EditCustomSignRequested?.Invoke(sign);
        var delete = new MenuItem { Header = "Löschen" };
        delete.Click += (_, _) => DeleteCustomSignRequested?.Invoke(sign);
        tile.ContextMenu!.Items.Add(new Separator());
        tile.ContextMenu.Items.Add(edit);
        tile.ContextMenu.Items.Add(delete);
        return tile;
    }

    private Expander CreateFavoritesSection()
    {
        // A transparent background rather than none makes empty areas of the panel hit-testable,
        // so drops land there too; MinHeight keeps a drop area when the list is empty.
        var panel = new WrapPanel { Margin = new Thickness(0, 4, 0, 0), MinHeight = 40, Background = Brushes.Transparent, AllowDrop = true };
        // Kombinationen zuerst, dann Einzelzeichen
        foreach (var combo in _combinations)
            panel.Children.Add(CreateCombinationTile(combo));
        // References that the library no longer resolves are skipped in the view but stay in the
        // list.
        foreach (var sr in _favorites.Where(r => _library!.Resolve(r) != null))
        {
            var info = _library!.Resolve(sr);
            // Custom signs are labelled by their title, other signs by their code.
            panel.Children.Add(CreateTile(sr, info.IsCustom ? info.Title : info.Code, info.Code + " – " + info.Title, null));
        }
        // The hint appears only when neither combinations nor resolvable signs are shown.
        if (panel.Children.Count == 0)
            panel.Children.Add(new TextBlock
            {
                Text = "Häufig benötigte Zeichen hierher ziehen oder per Rechtsklick „Zu Favoriten hinzufügen“. Ganze Kombinationen: am Pfosten „★ Als Favorit“.",
                Foreground = Brushes.Gray, FontWeight = FontWeights.Normal, FontSize = 11,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 2, 4, 6), MaxWidth = 260
            });
        panel.DragOver += (_, e) =>
        {
            // Only single-sign references are accepted; a combination drag shows no drop effect.
            e.Effects = e.Data.GetDataPresent("Meltavo.VzPlan.SignRef") ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        panel.Drop += (_, e) =>
        {
            if (e.Data.GetData("Meltavo.VzPlan.SignRef") is not string signRef) return;
            // vor der gedroppten Kachel einfügen, sonst ans Ende
            var beforeRef = panel.Children.OfType<FrameworkElement>()
                .FirstOrDefault(t => t.Tag is string && new Rect(t.TranslatePoint(new Point(), panel), t.RenderSize)
                    .Contains(e.GetPosition(panel)))?.Tag as string;
            var index = beforeRef != null ? _favorites.IndexOf(beforeRef) : _favorites.Count;
            AddFavorite(signRef, index);
            e.Handled = true;
        };
        var expander = new Expander
        {
            Header = "★ Favoriten (" + (_favorites.Count + _combinations.Count) + ")",
            IsExpanded = _favoritesExpanded, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 2),
            Content = panel
        };
        expander.Expanded += (_, _) => _favoritesExpanded = true;
        expander.Collapsed += (_, _) => _favoritesExpanded = false;
        return expander;
    }

    private FrameworkElement CreateCombinationTile(FavoriteCombination combination)
    {
        // Bild der Kombination: Vorderseite und gedrehte Rückseite nebeneinander
        var signs = new StackPanel { Orientation = Orientation.Horizontal };
        // The back column appears only when the combination has back signs.
        signs.Children.Add(Column(combination.Signs, false));
        if (combination.BackSigns.Count > 0) signs.Children.Add(Column(combination.BackSigns, true));
        StackPanel Column(IEnumerable<PostSign> list, bool back)
        {
            // Comment entries are drawn wider (60) than signs (22); the Viewbox below scales the
            // stack down to 46×46 but never up.
            var col = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(back ? 2 : 0, 0, 0, 0) };
            foreach (var p in list)
                col.Children.Add(new Image
                {
                    Source = _library!.Image(p), Width = p.IsComment ? 60 : 22, Stretch = Stretch.Uniform,
                    Margin = new Thickness(0, 0, 0, 1),
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = back ? new RotateTransform(180) : null
                });
            return col;
        }
        var tile = new Border
        {
            Width = TileWidth, Margin = new Thickness(1), CornerRadius = new CornerRadius(3),
            Background = Brushes.Transparent, Cursor = Cursors.Hand,
            Child = new StackPanel { Children =
            {
                new Viewbox { Width = ImageSize, Height = ImageSize, Margin = new Thickness(0, 4, 0, 2),
                    StretchDirection = StretchDirection.DownOnly, Child = signs },
                new TextBlock { Text = combination.Name, FontSize = 10, FontWeight = FontWeights.Normal,
                    TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(2, 0, 2, 2) }
            }},
            ToolTip = $"Kombination „{combination.Name}“ – Doppelklick: an den gewählten Pfosten anhängen (ohne Auswahl: als neuen Pfosten setzen); auf den Pfosten ziehen"
        };
        tile.MouseEnter += (_, _) => tile.Background = TileHover;
        tile.MouseLeave += (_, _) => tile.Background = Brushes.Transparent;
        tile.MouseLeftButtonDown += (_, e) =>
        {
            // A double-click hands the whole combination to the host.
            if (e.ClickCount == 2) { CombinationActivated?.Invoke(combination); e.Handled = true; }
        };
        var place = new MenuItem { Header = "Als neuen Pfosten in die Karte setzen" };
        place.Click += (_, _) => CombinationPlaceRequested?.Invoke(combination);
        var rename = new MenuItem { Header = "Umbenennen …" };
        rename.Click += (_, _) =>
        {
            // Nothing changes if no window hosts the panel or the dialog yields no name.
            var owner = Window.GetWindow(this);
            if (owner != null && TextInputDialog.Ask(owner, "Kombination umbenennen", "Name:", combination.Name) is { } name)
            {
                // The shared combination object is renamed in place, then saved via the event and
                // redrawn.
                combination.Name = name;
                FavoritesChanged?.Invoke();
                Rebuild();
            }
        };
        var remove = new MenuItem { Header = "Aus Favoriten entfernen" };
        // Removal is by object reference, from the caller's list.
        remove.Click += (_, _) => { _combinations.Remove(combination); FavoritesChanged?.Invoke(); Rebuild(); };
        tile.ContextMenu = new ContextMenu { Items = { place, rename, new Separator(), remove } };
        // Combinations are dragged as the object itself under their own data format, which the
        // favourites drop target rejects.
        SignDragDrop.Attach(tile, () => new DataObject("Meltavo.VzPlan.Combination", combination), DragDropEffects.Copy);
        return tile;
    }

    /// <summary>
    /// Inserts without duplicates: an existing entry is moved. Example: [A, B, C], A dropped before
    /// C: current 0, index 2; removing A gives [B, C] and index 1, so the result is [B, A, C].
    /// </summary>
    private void AddFavorite(string signRef, int index)
    {
        var current = _favorites.IndexOf(signRef);
        if (current >= 0) { _favorites.RemoveAt(current); if (current < index) index--; }
        // Clamping keeps any index within the list's bounds.
        _favorites.Insert(Math.Clamp(index, 0, _favorites.Count), signRef);
        FavoritesChanged?.Invoke();
        Rebuild();
    }

    private void RemoveFavorite(string signRef)
    {
        // Nothing is raised when the reference was not a favourite.
        if (_favorites.Remove(signRef)) { FavoritesChanged?.Invoke(); Rebuild(); }
    }

    private ContextMenu CreateFavoriteMenu(string signRef)
    {
        // The menu toggles favourite state; adding appends at the end.
        var menu = new ContextMenu();
        var item = new MenuItem();
        item.Click += (_, _) =>
        {
            if (_favorites.Contains(signRef)) RemoveFavorite(signRef); else AddFavorite(signRef, _favorites.Count);
        };
        menu.Items.Add(item);
        // The header is set each time the menu opens, so it matches the current list.
        menu.Opened += (_, _) => item.Header = _favorites.Contains(signRef) ? "Aus Favoriten entfernen" : "★ Zu Favoriten hinzufügen";
        return menu;
    }

    private FrameworkElement CreateAddCustomTile()
    {
        var preview = new Grid { Width = ImageSize, Height = ImageSize, Margin = new Thickness(0, 4, 0, 2) };
        preview.Children.Add(new Border
        {
            Width = 40, Height = 22, Background = Brushes.White, BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(2), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = "Text", FontSize = 10, FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        });
        preview.Children.Add(new Border
        {
            Width = 16, Height = 16, CornerRadius = new CornerRadius(8), Background = BadgeBrush,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 4, -4, 0),
            Child = new TextBlock { Text = "\uE710", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 9,
                Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        });
        var tile = new Border
        {
            Width = TileWidth, Margin = new Thickness(1), CornerRadius = new CornerRadius(3),
            Background = Brushes.Transparent, Cursor = Cursors.Hand,
            ToolTip = "Neues Zusatzzeichen mit Text anlegen (schwarz auf weiß), z. B. „800 m“, „12 t“, „Hamburg“",
            Child = new StackPanel
            {
                Children =
                {
                    preview,
                    new TextBlock { Text = "Neu …", FontSize = 10, FontWeight = FontWeights.Normal,
                        TextAlignment = TextAlignment.Center, Margin = new Thickness(2, 0, 2, 2) }
                }
            }
        };
        tile.MouseEnter += (_, _) => tile.Background = TileHover;
        tile.MouseLeave += (_, _) => tile.Background = Brushes.Transparent;
        // The release of the left button starts creation; null tells the handler there is no sign
        // to edit yet.
        tile.MouseLeftButtonUp += (_, _) => EditCustomSignRequested?.Invoke(null!);
        return tile;
    }

    /// <summary>
    /// Builds every sign tile, including those inside the pop-up; variants is non-null only for
    /// catalogue groups that have variants.
    /// </summary>
    private FrameworkElement CreateTile(string signRef, string label, string tooltip, SignGroup? variants)
    {
        var card = new Grid();
        var stack = new StackPanel();
        stack.Children.Add(new Image
        {
            Source = _library!.Image(signRef), Width = ImageSize, Height = ImageSize,
            Stretch = Stretch.Uniform, Margin = new Thickness(0, 4, 0, 2)
        });
        stack.Children.Add(new TextBlock
        {
            Text = label, FontSize = 10, FontWeight = FontWeights.Normal,
            TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(2, 0, 2, 2)
        });
        card.Children.Add(stack);
        if (variants != null)
            card.Children.Add(new Border
            {
                Background = BadgeBrush, CornerRadius = new CornerRadius(7),
                Padding = new Thickness(4, 0, 4, 1), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 1, 1, 0),
                Child = new TextBlock
                {
                    Text = $"+{variants.Variants.Count - 1}", FontSize = 9, Foreground = Brushes.White,
                    FontWeight = FontWeights.Normal
                }
            });
        var tile = new Border { Width = TileWidth, Margin = new Thickness(1), CornerRadius = new CornerRadius(3), Background = Brushes.Transparent, Child = card };
        // Groups get no tooltip, since their pop-up takes that role.
        tile.ToolTip = variants == null ? tooltip : null;
        ToolTipService.SetInitialShowDelay(tile, 900);
        tile.Cursor = Cursors.Hand;
        // The favourites drop target reads the reference from this Tag.
        tile.Tag = signRef;
        tile.ContextMenu = CreateFavoriteMenu(signRef);
        tile.MouseEnter += (_, _) =>
        {
            tile.Background = TileHover;
            // The open timer restarts for a new group or when the pop-up is closed; re-entering
            // the tile of the open group does nothing.
            if (variants != null && (!_variantPopup.IsOpen || _hoveredGroup != variants))
            {
                _hoveredTile = tile;
                _hoveredGroup = variants;
                _openTimer.Stop();
                _openTimer.Start();
            }
        };
        // Leaving cancels a pending open; an open pop-up gets the close grace period. Tiles inside
        // the pop-up also start it, but the tick keeps the pop-up while the pointer is over it.
        tile.MouseLeave += (_, _) =>
        {
            tile.Background = Brushes.Transparent;
            _openTimer.Stop();
            if (_variantPopup.IsOpen) _closeTimer.Start();
        };
        tile.MouseLeftButtonDown += (_, e) =>
        {
            // A double-click activates the sign; the first click of the pair only hovers or starts
            // a drag.
            if (e.ClickCount == 2) { SignActivated?.Invoke(signRef); e.Handled = true; }
        };
        // The data callback stops a pending pop-up; the last argument closes an open one.
        SignDragDrop.Attach(tile, () =>
        {
            _openTimer.Stop();
            return new DataObject("Meltavo.VzPlan.SignRef", signRef);
        }, DragDropEffects.Copy, () => _variantPopup.IsOpen = false);
        return tile;
    }

    private void OpenVariantPopup()
    {
        // The pointer may have left the tile during the delay; then nothing opens.
        if (_hoveredTile == null || _hoveredGroup == null || !_hoveredTile.IsMouseOver) return;
        // Example: ActualWidth 300 gives (300 − 24) / 66 = 4 columns below the tile; ActualWidth
        // 180 gives 2, which is under 3, so the pop-up opens to the left with 6 columns.
        var columnsPossible = (int)((ActualWidth - 24) / TileWidth);
        var openLeft = columnsPossible < 3;
        var columns = Math.Min(6, openLeft ? 6 : columnsPossible);
        // The 12 extra pixels leave room for the border and padding around the tiles.
        var wrap = new WrapPanel { MaxWidth = TileWidth * columns + 12 };
        foreach (var def in _hoveredGroup.Variants)
            wrap.Children.Add(CreateTile(def.Code, def.Code, def.Code + " – " + def.Title, null));
        var border = new Border
        {
            Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(176, 184, 196)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(4),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        // Range groups are headed by key only, other groups by the
                        // representative's title and key.
                        Text = SignCategories.RangeGroups.Any(g => g.Key == _hoveredGroup.Key)
                            ? $"Zeichen {_hoveredGroup.Key} – {_hoveredGroup.Variants.Count} Varianten"
                            : $"{_hoveredGroup.Representative.Title} (Zeichen {_hoveredGroup.Key}) – {_hoveredGroup.Variants.Count} Varianten",
                        FontWeight = FontWeights.SemiBold, Margin = new Thickness(4, 0, 4, 4)
                    },
                    wrap
                }
            }
        };
        // Leaving the pop-up starts the close delay; entering it cancels that delay, keeping it
        // open while the pointer moves from the tile into it.
        border.MouseLeave += (_, _) => _closeTimer.Start();
        border.MouseEnter += (_, _) => _closeTimer.Stop();
        _variantPopup.Child = border;
        // The tile's corner in panel coordinates, since the pop-up is placed relative to this
        // panel.
        var point = _hoveredTile.TransformToAncestor(this).Transform(new Point(0, 0));
        _variantPopup.PlacementTarget = this;
        if (openLeft)
        {
            // The pop-up is measured before it opens so its width is known, letting it sit
            // completely left of the panel, its top level with the tile.
            border.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            _variantPopup.HorizontalOffset = -border.DesiredSize.Width - 2;
            _variantPopup.VerticalOffset = point.Y;
        }
        else
        {
            // Otherwise it sits 4 px in from the panel's left edge, overlapping the tile's bottom
            // edge by 2 px.
            _variantPopup.HorizontalOffset = 4;
            _variantPopup.VerticalOffset = point.Y + _hoveredTile.ActualHeight - 2;
        }
        _variantPopup.IsOpen = true;
    }
}
