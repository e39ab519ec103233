/*
 * Edits the signs of one post, or shows a multi-selection summary or an empty hint, depending on
 * whether Show or ShowMultiple was called last. Refresh rebuilds every sign item from scratch from
 * the list of the side being shown. Every model change goes through Changed, which rebuilds the
 * panel and then raises PostChanged. Each item carries its list position in Tag, and drag and drop
 * reads those positions back to place signs, reorder them or find the sign under the cursor.
 * Copying, aligning, deleting and saving favorites are only raised as events for the host to carry
 * out. Initialize must supply the library before anything is drawn.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Meltavo.VzPlan.App.Dialogs;
using Meltavo.VzPlan.App.Services;
using Meltavo.VzPlan.Core.Plans;
using Meltavo.VzPlan.Core.Settings;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using MenuItem = System.Windows.Controls.MenuItem;

namespace Meltavo.VzPlan.App.Controls;

/// <summary>
/// Bearbeitung eines Pfostens: Schilder der Reihe nach (verschiebbar), Vorder- und Rückseite,
/// Abdeckband, Schleier und Kommentarblasen.
/// </summary>
public partial class PostPanel : UserControl
{
    /// <summary>
    /// A sign's width is SignWidth times the library's width factor, capped at MaxItemWidth: factor
    /// 1.5 gives 165, factor 2 gives 220 and is cut to 180. Comment bubbles always use
    /// CommentWidth.
    /// </summary>
    private const double SignWidth = 110;
    private const double CommentWidth = 160;
    private const double MaxItemWidth = 180;

    private static readonly Brush IndicatorBrush = new SolidColorBrush(Color.FromRgb(47, 111, 192));
    /// <summary>
    /// Width of the empty left column and of the right button column around each sign. Making them
    /// equal keeps the sign centred over the pole.
    /// </summary>
    private const double RemoveColumnWidthValue = 28;

    /// <summary>
    /// When null, nothing is being edited: Refresh draws nothing and AddSign only shows a hint.
    /// _showBack picks the list that CurrentSigns returns, and _library is set by Initialize.
    /// </summary>
    private SignPost? _post;
    private bool _showBack;
    private SignLibrary _library = null!;

    /// <summary>Die Schilderliste der aktuell sichtbaren Seite.</summary>
    private List<PostSign> CurrentSigns => _showBack ? _post!.BackSigns : _post!.Signs;

    /// <summary>Hinweis in die Hinweisleiste des Fensters.</summary>
    public event Action<string>? HintRequested;

    public event Action? CopyRequested;

    private void Copy_Click(object sender, RoutedEventArgs e) => CopyRequested?.Invoke();

    public event Action? SaveFavoriteRequested;

    /// <summary>
    /// Both Checked and Unchecked land here, so the shown side always follows the toggle. Show also
    /// arrives here when it resets the toggle to the front.
    /// </summary>
    private void BackSide_Changed(object sender, RoutedEventArgs e)
    {
        _showBack = BackSideToggle.IsChecked == true;
        Refresh();
    }

    /// <summary>Blaue Einfüge-Markierung zwischen Schildern.</summary>
    private readonly Border _dropIndicator = new()
    {
        Height = 3,
        Background = IndicatorBrush,
        Margin = new Thickness(0, 1, 0, 1),
        CornerRadius = new CornerRadius(1.5),
    };

    public PostPanel()
    {
        InitializeComponent();
    }

    public event Action PostChanged;

    public event Action DeleteRequested;

    public event Action RelativeOffsetRequested;

    /// <summary>„Am aktuellen Straßenstück ausrichten“.</summary>
    public event Action? AlignRequested;

    private void Align_Click(object sender, RoutedEventArgs e) => AlignRequested?.Invoke();

    /// <summary>Zeigt an, ob der Pfosten an einer Straße hängt (und an welcher).</summary>
    public void SetAlignment(string? roadName, bool canAlign)
    {
        // Aligning needs both the host's permission and a post that is shown.
        AlignButton.IsEnabled = canAlign && _post != null;
        if (roadName == null)
        {
            AlignedRoadText.Visibility = Visibility.Collapsed;
            AlignedRoadText.Text = "";
        }
        else
        {
            AlignedRoadText.Visibility = Visibility.Visible;
            AlignedRoadText.Text = $"Ausgerichtet an: {roadName}";
        }
    }

    private void RelativeOffset_Click(object sender, RoutedEventArgs e) => RelativeOffsetRequested?.Invoke();

    public event Action? CalloutResetRequested;

    private void CalloutReset_Click(object sender, RoutedEventArgs e) => CalloutResetRequested?.Invoke();

    public SignPost? Post => _post;

    public void Initialize(SignLibrary library)
    {
        _library = library;
    }

    public event Action AlignToFirstRequested;

    private void AlignToFirst_Click(object sender, RoutedEventArgs e) => AlignToFirstRequested?.Invoke();

    public void ShowMultiple(int count, string reference)
    {
        // Clearing _post makes later AddSign calls, drops and refreshes treat the panel as having
        // no post. The buttons in this view only raise events.
        _post = null;
        EmptyHint.Visibility = Visibility.Collapsed;
        Editor.Visibility = Visibility.Collapsed;
        MultiPanel.Visibility = Visibility.Visible;
        MultiTitle.Text = $"{count} Pfosten ausgewählt";
        MultiReferenceText.Text = $"Vorlage (zuerst gewählt): {reference}";
    }

    public void Show(SignPost? post)
    {
        MultiPanel.Visibility = Visibility.Collapsed;
        // Unchecking the toggle here raises BackSide_Changed, which refreshes while _post still
        // holds the old post. The Refresh at the end then draws the new post.
        if (!ReferenceEquals(post, _post))
        {
            // Bei einem anderen Pfosten wieder die Vorderseite zeigen.
            BackSideToggle.IsChecked = false;
        }

        _post = post;
        EmptyHint.Visibility = post == null ? Visibility.Visible : Visibility.Collapsed;
        Editor.Visibility = post == null ? Visibility.Collapsed : Visibility.Visible;
        Refresh();
    }

    public void Refresh()
    {
        // Clearing the children also removes a drop indicator that may still be showing.
        SignsPanel.Children.Clear();
        // Before Initialize has run, the list stays empty rather than failing on a missing
        // library.
        if (_post == null || _library == null)
        {
            return;
        }

        CalloutResetButton.IsEnabled = _post.HasCallout;
        SideTitle.Text = _showBack ? "Rückseite" : "Vorderseite";
        // The number of back signs is shown next to the toggle, and the label is hidden when there
        // are none.
        BackSideText.Text = _post.BackSigns.Count == 0 ? "" : _post.BackSigns.Count.ToString();
        BackSideText.Visibility = _post.BackSigns.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        List<PostSign> signs = CurrentSigns;
        for (int index = 0; index < signs.Count; index++)
        {
            // The index passed here becomes the item's Tag, which every drag and drop handler
            // relies on.
            SignsPanel.Children.Add(CreateSignItem(signs[index], index));
        }

        DropPlaceholder.Visibility = signs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        PoleVisual.Visibility = SpecialGraphics.IsPoleless(_post) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Schild aus der Schilderauswahl anfügen.</summary>
    public void AddSign(string signRef)
    {
        if (_post == null)
        {
            HintRequested?.Invoke("Zuerst einen Pfosten auswählen oder setzen.");
            return;
        }

        // Tape and veil mark a sign that is already on the post rather than adding one, so
        // choosing them here only explains that they must be dragged onto a sign.
        if (signRef == PostSign.CoverRef)
        {
            HintRequested?.Invoke("Abdeckband auf das Schild am Pfosten ziehen, das gestrichen werden soll.");
            return;
        }

        if (signRef == PostSign.VeilRef)
        {
            HintRequested?.Invoke("Schleier auf ein Schild am Pfosten ziehen, das bereits steht (Bestand) – es wird dann blass dargestellt.");
            return;
        }

        // Null means the comment dialog was cancelled, and then nothing is added.
        PostSign? sign = CreateSign(signRef);
        if (sign != null)
        {
            CurrentSigns.Add(sign);
            Changed();
        }
    }

    /// <summary>Eine gespeicherte Schilderkombination (mit Rückseite) ins Modell übernehmen – jedes
    /// Schild ist eine eigene Kopie, die sich danach unabhängig bearbeiten lässt. Wird eine Stelle
    /// mitgegeben (Einfügen per Drag), entsteht die Kombination an dieser Stelle.</summary>
    public void AddCombination(FavoriteCombination combination, int? index = null)
    {
        if (_post == null)
        {
            HintRequested?.Invoke("Zuerst einen Pfosten auswählen oder setzen.");
            return;
        }

        List<PostSign> signs = CurrentSigns;
        // A missing index appends, and an index out of range is clamped: 7 on a three-sign list
        // inserts at 3. The signs are copied, so later edits never change the stored favorite.
        signs.InsertRange(Math.Clamp(index ?? signs.Count, 0, signs.Count), combination.Signs.Select(Copy));
        // If the back side is shown, the combination's front signs go into the back list and its
        // own back signs are not used.
        if (!_showBack)
        {
            // Die Rückseite wird nur angehängt, wenn die Vorderseite angezeigt ist.
            _post.BackSigns.AddRange(combination.BackSigns.Select(Copy));
        }

        Changed();
    }

    /// <summary>
    /// Only these four fields are carried into the new sign.
    /// </summary>
    private static PostSign Copy(PostSign sign) => new()
    {
        SignRef = sign.SignRef, Text = sign.Text, Covered = sign.Covered, Existing = sign.Existing,
    };

    /// <summary>
    /// Only comments ask for input. Any other reference is wrapped as it is, without checking it
    /// against the library.
    /// </summary>
    private PostSign? CreateSign(string signRef)
    {
        if (signRef == PostSign.CommentRef)
        {
            string? text = AskCommentText("");
            return text == null ? null : new PostSign { SignRef = signRef, Text = text };
        }

        return new PostSign { SignRef = signRef };
    }

    /// <summary>Mehrzeiliger Kommentar-Text (Enter = neue Zeile). Null bei Abbruch.</summary>
    private string? AskCommentText(string initial)
    {
        // A panel not yet placed in a window behaves like a cancelled dialog.
        Window? window = Window.GetWindow(this);
        return window == null
            ? null
            : TextInputDialog.AskMultiline(window, "Kommentar",
                "Text der Sprechblase (Enter = neue Zeile):", initial);
    }

    /// <summary>
    /// The panel is rebuilt before the host is notified. Every item captures its index at build
    /// time, so skipping the rebuild would leave stale positions behind.
    /// </summary>
    private void Changed()
    {
        Refresh();
        PostChanged?.Invoke();
    }

    /// <summary>Schild (Grafik/Text) inkl. Toggle-Abdeckband, Entfernen und Drag/Drop.</summary>
    private FrameworkElement CreateSignItem(PostSign sign, int index)
    {
        // Resolve can return null for an unknown reference. The item then shows a grey box with
        // "unbekannt", and the tooltip shows the raw SignRef.
        SignInfo? info = _library!.Resolve(sign);
        double width = sign.IsComment
            ? CommentWidth
            : Math.Min(SignWidth * _library.WidthFactor(sign.SignRef), MaxItemWidth);

        Grid item = new() { Width = width, ClipToBounds = true };

        ImageSource? image = _library.Image(sign);
        // Comments share one SignRef, so their veiled image is keyed by their text instead.
        if (sign.Existing)
        {
            // Schleier über dem vorhandenen Schild – auch auf einem Kommentar (der Text wird blass).
            image = _library.Veiled(image, sign.IsComment ? "comment:" + sign.Text : sign.SignRef);
        }

        item.Children.Add(image != null
            ? new Image { Source = image, Width = width, Stretch = Stretch.Uniform }
            : new Border
            {
                Width = width,
                Height = 60,
                Background = Brushes.WhiteSmoke,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = info?.Code ?? "unbekannt",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            });

        // Without known proportions the tape assumes a square sign (aspect 1).
        if (sign.Covered)
        {
            item.Children.Add(CreateTape(width, info?.AspectRatio ?? 1));
        }

        // Entfernen-Knopf (rotes Kreuz), nur beim Überfahren mit der Maus sichtbar.
        // Hidden instead of Collapsed keeps the layout from shifting when hovering shows the
        // button.
        Button remove = new()
        {
            Content = "×", Width = 20, Height = 20,
            Padding = new Thickness(0, -3, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(4, 0, 0, 0), ToolTip = "Schild entfernen", Cursor = Cursors.Hand,
            Visibility = Visibility.Hidden,
        };
        // The captured index stays correct only because every change rebuilds all items through
        // Changed.
        remove.Click += (_, _) =>
        {
            CurrentSigns.RemoveAt(index);
            Changed();
        };
        // Column 1 holds the sign and column 2 the buttons. Column 0 stays empty for balance.
        Grid.SetColumn(item, 1);
        Grid.SetColumn(remove, 2);
        FrameworkElement? veilButton = null;
        if (sign.Existing)
        {
            // Gegenstück zum Schleier: ein zweiter, unter dem Entfernen-Knopf gesetzter
            // Knopf, der den Schleier entfernt – das Schild ist dann Teil des Plans.
            Button unveil = new()
            {
                Width = 22, Height = 22,
                Padding = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(3, 22, 0, 0),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(176, 184, 196)),
                ToolTip = "Bestand – Schleier entfernen (Schild gehört dann zum Plan)",
                Cursor = Cursors.Hand,
                Content = new Image
                {
                    Source = _library.SvgImage(PostSign.VeilRef, SignLibrary.VeilTileSvg),
                    Stretch = Stretch.Uniform,
                },
            };
            // This only clears Existing. Dropping the veil on the sign again brings the veiled
            // look back.
            unveil.Click += (_, _) =>
            {
                sign.Existing = false;
                Changed();
            };
            Grid.SetColumn(unveil, 2);
            veilButton = unveil;
        }

        // Comments get text editing and other signs get the tape toggle. Tape is never offered on
        // a comment, and a tape drop on one is ignored as well.
        ContextMenu menu = new();
        if (sign.IsComment)
        {
            MenuItem edit = new() { Header = "Text bearbeiten …" };
            void EditText()
            {
                string? text = AskCommentText(sign.Text ?? "");
                if (text != null)
                {
                    sign.Text = text;
                    Changed();
                }
            }
            edit.Click += (_, _) => EditText();
            menu.Items.Add(edit);
        }
        else
        {
            // The check mark starts from the model. The click flips the model, and the rebuilt
            // menu shows the new state.
            MenuItem cover = new() { Header = "Abdeckband (Schild streichen)",
                IsCheckable = true, IsChecked = sign.Covered };
            cover.Click += (_, _) =>
            {
                sign.Covered = !sign.Covered;
                Changed();
            };
            menu.Items.Add(cover);
        }

        MenuItem removeItem = new() { Header = "Schild entfernen" };
        removeItem.Click += (_, _) =>
        {
            CurrentSigns.RemoveAt(index);
            Changed();
        };
        menu.Items.Add(removeItem);
        menu.Items.Add(new Separator());
        // Pfosten in die Zwischenablage kopieren (samt allen Schildern); Einfügen mit Strg+V.
        MenuItem copyPost = new()
        {
            Header = "Pfosten kopieren", InputGestureText = "Strg+C",
            Icon = new Image
            {
                Source = new BitmapImage(new Uri("pack://application:,,,/RalsaVo;component/Assets/pfosten-kopieren.png")),
                Width = 18, Height = 18,
            },
            ToolTip = "Pfosten mit allen Schildern kopieren – mit Strg+V an anderer Stelle in die Karte einfügen",
        };
        // Copying and saving a favorite act on the whole post and are carried out by the host.
        copyPost.Click += (_, _) => CopyRequested?.Invoke();
        menu.Items.Add(copyPost);
        MenuItem saveFavorite = new()
        {
            Header = "★ Als Favorit speichern",
            ToolTip = "Diese Schilderkombination (mit Rückseite) unter „Favoriten“ im Katalog speichern",
        };
        saveFavorite.Click += (_, _) => SaveFavoriteRequested?.Invoke();
        menu.Items.Add(saveFavorite);

        // Das ganze Element dient als Ziehgriff (Schild verschieben);
        // Kommentare: Doppelklick = Textfeld öffnen.
        Grid dragHandle = new()
        {
            Margin = new Thickness(0, 1, 0, 1),
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = Brushes.Transparent, Cursor = Cursors.SizeNS,
            ToolTip = sign.IsComment
                ? "Kommentar – Doppelklick bearbeitet den Text"
                : info != null ? $"{info.Code} – {info.Title}" + (sign.Covered ? " (abgedeckt)" : "")
                    + (sign.Existing ? " (Bestand)" : "") : sign.SignRef,
            ContextMenu = menu,
        };
        dragHandle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(RemoveColumnWidthValue) });
        dragHandle.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        dragHandle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(RemoveColumnWidthValue) });
        dragHandle.Children.Add(item);
        dragHandle.Children.Add(remove);
        // SignIndexAt and InsertIndex find items by this int Tag. The drop indicator has no Tag
        // and so is never counted as a sign.
        dragHandle.Tag = index;
        if (veilButton != null)
        {
            dragHandle.Children.Add(veilButton);
        }

        dragHandle.MouseEnter += (_, _) => remove.Visibility = Visibility.Visible;
        dragHandle.MouseLeave += (_, _) => remove.Visibility = Visibility.Hidden;
        if (sign.IsComment)
        {
            // Only a double click is handled. Single clicks pass through so that dragging still
            // starts.
            dragHandle.MouseLeftButtonDown += (_, e) =>
            {
                if (e.ClickCount == 2)
                {
                    string? text = AskCommentText(sign.Text ?? "");
                    if (text != null)
                    {
                        sign.Text = text;
                        Changed();
                    }

                    e.Handled = true;
                }
            };
        }

        // The payload is only a position, and the drop handler reads it against whatever list
        // CurrentSigns returns at drop time.
        SignDragDrop.Attach(dragHandle, () => new DataObject("Meltavo.VzPlan.PostSignIndex", index),
            DragDropEffects.Move, null);
        return dragHandle;
    }

    /// <summary>Abdeckband: orange/schwarze Binde, schräg entlang der Diagonale über das Schild gelegt.</summary>
    private static FrameworkElement CreateTape(double width, double aspect)
    {
        // For width 110 and aspect 1 the height is 110, and the band is √(110²+110²)+4 ≈ 159.6
        // long. It is rotated by −45° and is max(4, 12.1) = 12.1 thick, with black edges of 27%
        // each around an orange middle.
        double height = width / aspect;
        Color black = Color.FromRgb(21, 21, 21);
        Color orange = Color.FromRgb(255, 75, 31);
        LinearGradientBrush gradient = new() { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        gradient.GradientStops.Add(new GradientStop(black, 0));
        gradient.GradientStops.Add(new GradientStop(black, 0.27));
        gradient.GradientStops.Add(new GradientStop(orange, 0.27));
        gradient.GradientStops.Add(new GradientStop(orange, 0.73));
        gradient.GradientStops.Add(new GradientStop(black, 0.73));
        gradient.GradientStops.Add(new GradientStop(black, 1));

        double tapeWidth = Math.Sqrt(width * width + height * height) + 4;
        // The negative margin lets the band reach past its cell. The item's ClipToBounds trims it
        // to the sign, and since hit testing is off, clicks fall through to the handle.
        return new Border
        {
            Width = tapeWidth,
            Height = Math.Max(4, width * 0.11),
            Background = gradient,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(-width),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(-Math.Atan2(height, width) * 180 / Math.PI),
            IsHitTestVisible = false,
        };
    }

    private void DropArea_DragOver(object sender, DragEventArgs e)
    {
        // Tape and veil are accepted only over a sign. Any SignRef or combination is a copy, and a
        // reorder is a move. Tape and veil show no insert marker because they insert nothing.
        bool cover = e.Data.GetData("Meltavo.VzPlan.SignRef") as string == PostSign.CoverRef;
        bool veil = e.Data.GetData("Meltavo.VzPlan.SignRef") as string == PostSign.VeilRef;
        bool copy = e.Data.GetDataPresent("Meltavo.VzPlan.SignRef")
                           || e.Data.GetDataPresent("Meltavo.VzPlan.Combination");
        bool move = e.Data.GetDataPresent("Meltavo.VzPlan.PostSignIndex");
        e.Effects = _post != null && (!(cover || veil) || SignIndexAt(e) != null)
            ? copy ? DragDropEffects.Copy : move ? DragDropEffects.Move : DragDropEffects.None
            : DragDropEffects.None;
        e.Handled = true;
        if (e.Effects != DragDropEffects.None && !(cover || veil))
        {
            ShowIndicator(InsertIndex(e));
        }
        else
        {
            HideIndicator();
        }
    }

    private void DropArea_DragLeave(object sender, DragEventArgs e) => HideIndicator();

    private void DropArea_Drop(object sender, DragEventArgs e)
    {
        // The insert position is read while the indicator is still where the user saw it.
        int target = InsertIndex(e);
        HideIndicator();
        if (_post == null)
        {
            return;
        }

        var signs = CurrentSigns;
        if (e.Data.GetData("Meltavo.VzPlan.SignRef") as string == PostSign.CoverRef)
        {
            int? hit = SignIndexAt(e);
            // Tape toggles, so dropping it on a taped sign removes the tape. Comments are skipped.
            if (hit.HasValue && signs[hit.Value].IsComment == false)
            {
                signs[hit.Value].Covered = !signs[hit.Value].Covered;
                Changed();
            }
        }
        else if (e.Data.GetData("Meltavo.VzPlan.SignRef") as string == PostSign.VeilRef)
        {
            int? hit = SignIndexAt(e);
            if (hit.HasValue)
            {
                // Veil only ever sets Existing. It is removed through the unveil button.
                signs[hit.Value].Existing = true;
                Changed();
            }
        }
        else if (e.Data.GetData("Meltavo.VzPlan.SignRef") is string signRef)
        {
            // Schild aus der Auswahl – der ggf. nachfolgende Dialog (z. B. Kommentartext) erst nach
            // dem Ende der Drag-Geste zeigen.
            Dispatcher.BeginInvoke(() =>
            {
                if (_post == null)
                {
                    return;
                }

                PostSign? sign = CreateSign(signRef);
                if (sign != null)
                {
                    var list = CurrentSigns;
                    list.Insert(Math.Min(target, list.Count), sign);
                    Changed();
                }
            });
        }
        else if (e.Data.GetData("Meltavo.VzPlan.Combination") is FavoriteCombination combination)
        {
            AddCombination(combination, target);
        }
        else if (e.Data.GetData("Meltavo.VzPlan.PostSignIndex") is int from && from >= 0 && from < signs.Count)
        {
            // Verschieben innerhalb der Liste, auch bis hinter das letzte Schild.
            PostSign sign = signs[from];
            signs.RemoveAt(from);
            // Removing first shifts the later positions down. For A,B,C,D, dragging A to just
            // before D gives target 3 and inserts at 2, so the order becomes B,C,A,D. Dragging
            // upward needs no adjustment.
            signs.Insert(target > from ? target - 1 : target, sign);
            Changed();
        }

        e.Handled = true;
    }

    /// <summary>Index des Schildes unter dem Mauszeiger, sonst null.</summary>
    private int? SignIndexAt(DragEventArgs e)
    {
        // The bounds are inclusive. Only items with an int Tag are tested, so the indicator is
        // skipped.
        foreach (FrameworkElement child in SignsPanel.Children.OfType<FrameworkElement>()
                     .Where(c => c.Tag is int))
        {
            Point pos = e.GetPosition(child);
            if (pos.X >= 0 && pos.Y >= 0 && pos.X <= child.ActualWidth && pos.Y <= child.ActualHeight)
            {
                return (int)child.Tag;
            }
        }

        return null;
    }

    /// <summary>Einfügestelle aus der Mausposition (vor oder nach einem Schild).</summary>
    private int InsertIndex(DragEventArgs e)
    {
        // The result is the first sign whose vertical midpoint lies below the cursor. With the
        // cursor in the lower half of sign 1 it returns 2, and past every sign it returns Count,
        // which means append.
        var items = SignsPanel.Children.OfType<FrameworkElement>().Where(c => c.Tag is int).ToList();
        for (int i = 0; i < items.Count; i++)
        {
            if (e.GetPosition(items[i]).Y < items[i].ActualHeight / 2)
            {
                return i;
            }
        }

        return items.Count;
    }

    private void ShowIndicator(int index)
    {
        // The index counts signs only. Taking the indicator out first makes child positions equal
        // sign positions again: with the indicator at child 1 and index 3 requested, it is removed
        // and reinserted just before sign 3.
        int current = SignsPanel.Children.IndexOf(_dropIndicator);
        if (current == index)
        {
            return;
        }

        if (current >= 0)
        {
            SignsPanel.Children.RemoveAt(current);
        }

        SignsPanel.Children.Insert(Math.Min(index, SignsPanel.Children.Count), _dropIndicator);
    }

    private void HideIndicator() => SignsPanel.Children.Remove(_dropIndicator);

    /// <summary>
    /// The multi-selection view and the editor both raise this same event, and the host decides
    /// what to delete.
    /// </summary>
    private void DeletePost_Click(object sender, RoutedEventArgs e) => DeleteRequested?.Invoke();
}
