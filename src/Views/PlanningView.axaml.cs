using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Jalrarix.ViewModels;
using Jalrarix.Services.Interfaces;
using Avalonia.Interactivity;
using Jalrarix.Models.Domain;
using Jalrarix.ViewModels.Planning;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Jalrarix.Core;

namespace Jalrarix.Views;

/// <summary>
/// Vue de la page Planning avec calendrier grille :
///   - colonnes = jours, lignes = plages horaires (step 30 minutes)
///   - plage visible par défaut : 06h → 20h
/// Le DataContext est <see cref="PlanningViewModel"/>.
/// </summary>
public partial class PlanningView : UserControl
{
    // Colonne d'axe horaire
    private const double TimeColumnWidth = 56;

    // ── Zoom ADAPTATIF ───────────────────────────────────────────────
    // Espace compressé (avant 6h et après 20h) : une heure = 14px.
    // Espace normal (entre 6h et 20h)            : une heure = 48px (zoomable).
    private const double HourHeightCompact = 14.0;
    /// <summary>
    /// Kept across rebuilds so the zoom survives week changes. Only this height changes with zoom;
    /// HourHeightCompact stays fixed.
    /// </summary>
    private double       _hourHeightNormal = 48.0;   // zoomable
    /// <summary>
    /// Minimum block height, also used as a text-layout threshold in BuildAppointmentBlock.
    /// </summary>
    private const double MinSlotHeight     = 24.0;

    // Hauteur d'une heure en pixels dans la zone NORMALE (zoomable)
    // HourHeightCompact est utilisé pour l'espace compressé (fixe)

    // ── State du drag ─────────────────────────────────────────────────
    private bool              _isDragPending     = false;  // press validé, en attente de seuil
    private bool              _isDragging         = false;  // vrai drag actif
    private bool              _dragIsInValidZone = false;  // faux = en dehors de 06h-20h → annulation
    private Guid              _dragApptId;
    private double            _dragOffsetY;         // Y du curseur par rapport au haut du bloc au début
    private Border?           _dragBlock;           // bloc original (caché pendant le drag)
    private Border?           _ghostBlock;          // bloc fantôme suivant le curseur
    private Canvas?           _dragOverlay;         // calque de drag par-dessus la grille
    private int               _dragTargetDay;
    private int               _dragTargetHour;
    private int               _dragTargetMinute;
    private Grid?             _bodyGrid;            // référence à la grille pour les conversions

    private readonly List<Canvas> _dayCanvases = [];
    private readonly List<Border>  _hoverRects  = [];

    // ILogger fourni par le DI via le Service Locator
    private readonly ILogger<PlanningView>? _logger;

    public PlanningView()
    {
        InitializeComponent();
        _logger = App.Services?.GetService<ILogger<PlanningView>>();
        Loaded   += OnLoaded;
        Unloaded += OnUnloaded;
    }

    // ── Cycle de vie ─────────────────────────────────────────────────

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not PlanningViewModel vm) return;

        // Handlers are attached on every Loaded and detached on Unloaded, so reattaching the view
        // does not subscribe twice.
        vm.CalendarRefreshed              += OnCalendarRefreshed;
        vm.CreateAppointmentRequested     += OnCreateAppointmentRequested;
        vm.EditAppointmentRequested       += OnEditAppointmentRequested;

        // Zoom (Ctrl + molette) de la grille calendrier, intercepté en tunnel
        AddHandler(PointerWheelChangedEvent, OnCalendarWheelChanged, RoutingStrategies.Tunnel);

        // Called after subscribing so the first CalendarRefreshed is not missed.
        await vm.InitializeAsync();
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not PlanningViewModel vm) return;

        vm.CalendarRefreshed          -= OnCalendarRefreshed;
        vm.CreateAppointmentRequested -= OnCreateAppointmentRequested;
        vm.EditAppointmentRequested   -= OnEditAppointmentRequested;

        // Nettoyage du handler pointer wheel
        RemoveHandler(PointerWheelChangedEvent, OnCalendarWheelChanged);
    }

    /// <summary>
    /// Posted so the rebuild runs on the UI thread, whichever thread raised the event, and after
    /// the current handler returns.
    /// </summary>
    private void OnCalendarRefreshed(object? sender, EventArgs e)
        => Dispatcher.UIThread.Post(BuildCalendarGrid);

    // ── Zoom adaptatif : Ctrl + molette souris ──────────────────────
    // CTRL + MOLETTE : agit UNIQUEMENT sur la plage normale (entre 6h et 20h).
    // Les zones avant 6h et après 20h gardent leur hauteur fixe (zoom désactivé).
    // Plage zoomable : [20 … 200] px/h
    private void OnCalendarWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        // Without Ctrl the event is left alone so the ScrollViewer still scrolls. The handler is
        // registered in tunnel phase so it sees the wheel before the ScrollViewer consumes it.
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
        e.Handled = true;

        // 1.25 × 0.8 = 1, so one step in and one step out return to the same height unless a clamp
        // was hit. Example: 48 → 60 → 48.
        double factor = e.Delta.Y > 0 ? 1.25 : 0.8;

        // Clamp sur la zone NORMALE uniquement — min 20px/h, max 200px/h
        _hourHeightNormal = Math.Clamp(_hourHeightNormal * factor, 20.0, 200.0);

        _logger?.LogInformation("Zoom planning : HourHeight={H:F1}px", _hourHeightNormal);

        // The wheel event already runs on the UI thread, so the rebuild is done directly.
        if (DataContext is PlanningViewModel)
            BuildCalendarGrid();
    }

    // ── Construction de la grille calendrier ─────────────────────────

    /// <summary>
    /// Construit (ou reconstruit) entièrement la grille calendrier.
    /// Structure :
    ///   Row 0 (44px) : en-tête jours
    ///   Row 1 (*)    : corps = Grid(TimeColumnWidth + N colonnes × 1*)
    ///     Zone 1 — Canvas colonne 0 : axe horaire
    ///     Zone 2 — Canvas par jour  : fond + lignes + RDV
    /// </summary>
    private void BuildCalendarGrid()
    {
        if (DataContext is not PlanningViewModel planningVm) return;

        // Both lists are filled in day order during the rebuild. Drag code indexes _dayCanvases
        // with the same index it later uses on DayColumns.
        _dayCanvases.Clear();
        _hoverRects.Clear();

        var settings  = planningVm.Settings;
        // Used when Settings is null.
        int dayStart  = settings?.DayStartHour ?? 6;
        int dayEnd    = settings?.DayEndHour   ?? 20;
        var dayCols   = planningVm.DayColumns;

        // Hauteur totale = heures matin (compressées) + heures plage normale + heures soir (compressées)
        double totalHeight = CalcTotalHeight(dayStart, dayEnd);

        // ────────────────────────────────────────────────
        // Row 0 : En-tête jours
        // ────────────────────────────────────────────────
        var headerGrid = new Grid { Height = 44 };
        headerGrid.ColumnDefinitions.Add(
            new ColumnDefinition(TimeColumnWidth, GridUnitType.Pixel));
        for (int d = 0; d < dayCols.Count; d++)
            headerGrid.ColumnDefinitions.Add(
                new ColumnDefinition(1, GridUnitType.Star));

        var headerCorner = new Border
        {
            BorderBrush     = Brush.Parse("#E0E0E0"),
            BorderThickness = new Avalonia.Thickness(0, 0, 1, 0)
        };
        Grid.SetColumn(headerCorner, 0);
        headerGrid.Children.Add(headerCorner);

        for (int d = 0; d < dayCols.Count; d++)
        {
            var dayCol = dayCols[d];
            var hBorder = new Border
            {
                Background      = dayCol.IsToday ? Brush.Parse("#DBEAFE") : Brushes.Transparent,
                BorderBrush     = dayCol.IsToday ? Brush.Parse("#2563EB") : Brush.Parse("#E0E0E0"),
                BorderThickness = dayCol.IsToday
                                    ? new Avalonia.Thickness(0, 0, d < dayCols.Count - 1 ? 1 : 0, 3)
                                    : new Avalonia.Thickness(0, 0, d < dayCols.Count - 1 ? 1 : 0, 0)
            };
            var hText = new TextBlock
            {
                Text              = dayCol.DayLabel,
                FontWeight        = dayCol.IsToday ? FontWeight.Bold : FontWeight.Normal,
                FontSize          = dayCol.IsToday ? 13 : 12,
                Foreground        = dayCol.IsToday ? Brush.Parse("#1D4ED8") : Brushes.Black,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center,
                TextTrimming        = TextTrimming.CharacterEllipsis
            };
            hBorder.Child = hText;
            Grid.SetColumn(hBorder, d + 1);
            headerGrid.Children.Add(hBorder);
        }
        DayHeaderPanel.Child = headerGrid;

        // ────────────────────────────────────────────────
        // Row 1 : Corps calendrier
        // GRID: colonne 0 = axe horaire, colonnes 1..N = jours
        // MinHeight = totalHeight → scroll vertical si écran trop court
        // ────────────────────────────────────────────────
        var bodyGrid = new Grid { MinHeight = totalHeight };
        // Replaced on every rebuild; drag conversions always read the current grid.
        _bodyGrid = bodyGrid;
        bodyGrid.ColumnDefinitions.Add(new ColumnDefinition(TimeColumnWidth, GridUnitType.Pixel));
        for (int d = 0; d < dayCols.Count; d++)
            bodyGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        // Une seule ligne étirée : remplit la hauteur visible, les Canvas sont dimensionnés en px par nous-mêmes
        bodyGrid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));

        // ── Zone 1 : Axe horaire ─────────────────────────
        var timeAxisCanvas = new Canvas { Width = TimeColumnWidth, MinHeight = totalHeight };

        for (int h = 0; h <= 24; h++)
        {
            double top      = HourToPixel(h, dayStart, dayEnd);
            bool   isDayZone = h >= dayStart && h <= dayEnd;

            var hourLabel = new TextBlock
            {
                Text       = $"{h:00}:00",
                FontSize   = isDayZone ? 10 : 9,
                Foreground = Brush.Parse(isDayZone ? "#555" : "#AAA"),
                Width      = TimeColumnWidth - 4
            };
            // Raises the label by about half its height so it centres on the hour line.
            Canvas.SetTop(hourLabel,  top - 7);
            Canvas.SetLeft(hourLabel, 4);
            timeAxisCanvas.Children.Add(hourLabel);

            var tick = new Border
            {
                Height              = 1,
                Background          = Brush.Parse(isDayZone ? "#DDD" : "#EFEFEF"),
                Width               = 9999,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            Canvas.SetTop(tick,  top);
            Canvas.SetLeft(tick, TimeColumnWidth);
            timeAxisCanvas.Children.Add(tick);
        }
        Grid.SetColumn(timeAxisCanvas, 0);
        bodyGrid.Children.Add(timeAxisCanvas);

        // ── Zone 2 : Colonnes jours ──────────────────────
        for (int dayIdx = 0; dayIdx < dayCols.Count; dayIdx++)
        {
            var dayCol        = dayCols[dayIdx];
            // Copied per iteration so every handler keeps its own column index.
            int capturedColIdx = dayIdx; // pour la capture dans les lambdas

            var dayCanvas = new Canvas
            {
                MinHeight  = totalHeight,
                Background = dayCol.IsToday ? Brush.Parse("#EFF6FF") : Brushes.Transparent,
                ClipToBounds = true
            };
            // Captures this build's dayStart and dayEnd; a rebuild replaces the canvas along with
            // the handler.
            dayCanvas.PointerPressed += (s, e) => OnDayCanvasPressed(s!, e, dayCol, dayStart, dayEnd);
            dayCanvas.Cursor          = new Cursor(StandardCursorType.Hand);
            ToolTip.SetTip(dayCanvas, "Cliquez pour créer un rendez-vous");
            _dayCanvases.Add(dayCanvas);

            // ── Hover rect : label horaire centré, dimensions calibrées sur la durée par défaut ──
            int defaultDurMin = settings?.DefaultDurationMinutes ?? 60;
            // Hover height matches the default duration at the current zoom, minus a 2 px gap.
            // Example: 60 min at 48 px/h → 46 px, never below 16.
            double defaultDurPx = defaultDurMin / 60.0 * _hourHeightNormal - 2;

            var hoverLabel = new TextBlock
            {
                FontSize            = 10,
                FontWeight          = FontWeight.SemiBold,
                Foreground          = Brush.Parse("#1565C0"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Bottom,
                Margin              = new Avalonia.Thickness(0, 0, 0, 3),
                IsHitTestVisible    = false
            };
            var hoverRect = new Border
            {
                Background   = Brush.Parse("#204A90E2"),
                CornerRadius = new CornerRadius(4),
                IsVisible    = false,
                Height       = Math.Max(defaultDurPx, 16),
                IsHitTestVisible = false,
                Child        = hoverLabel
            };
            Canvas.SetLeft(hoverRect, 2);
            dayCanvas.Children.Add(hoverRect);
            _hoverRects.Add(hoverRect);

            // ── Hover sur fond vide ───────────────────────
            dayCanvas.PointerMoved += (s, e) =>
            {
                if (_isDragging || _isDragPending) return;
                // The pointer is over a block or another child rather than the empty canvas, so no
                // creation slot is shown.
                if (e.Source is not Canvas) { hoverRect.IsVisible = false; return; }

                var pos         = e.GetPosition((Visual)s!);
                // Clamp à 6h–20h : les zones compressées ne produisent plus de hover
                int totalMinCur = Math.Clamp(PixelToTotalMinutes15(pos.Y, dayStart, dayEnd), dayStart * 60, (dayEnd * 60) - 15);
                int curH        = totalMinCur / 60;
                int curM        = totalMinCur % 60;

                // Masquer si hors plage normale (6h–20h)
                if (curH < dayStart || curH >= dayEnd)
                {
                    hoverRect.IsVisible = false;
                    return;
                }

                // Heure de fin = début + durée par défaut configurée
                int totalEndCur = totalMinCur + defaultDurMin;
                int endH = totalEndCur / 60;
                int endM = totalEndCur % 60;

                string startStr = curM == 0 ? $"{curH:00}:00" : $"{curH:00}:{curM:00}";
                string endStr   = endM == 0 ? $"{endH:00}:00" : $"{endH:00}:{endM:00}";

                Canvas.SetTop(hoverRect, TotalMinutesToPixel(totalMinCur, dayStart, dayEnd) + 1);
                hoverLabel.Text = $"{startStr} – {endStr}";
                hoverRect.IsVisible = true;
            };
            dayCanvas.PointerExited += (_, _) =>
            {
                if (!_isDragging && !_isDragPending) hoverRect.IsVisible = false;
            };

            // ── Lignes d'heures en pointillés ────────────
            for (int h = dayStart; h < dayEnd; h++)
            {
                // Dotted half-hour lines exist only for normal-range hours, where each hour is
                // _hourHeightNormal tall.
                double top = HourToPixel(h, dayStart, dayEnd) + _hourHeightNormal / 2; // ligne à la demi-heure
                var line = new Line
                {
                    StartPoint    = new Point(0, 0),
                    EndPoint      = new Point(9999, 0),
                    Stroke        = Brush.Parse("#DCDCDC"),
                    StrokeThickness = 0.6,
                    StrokeDashArray = new AvaloniaList<double> { 4, 4 },
                    IsHitTestVisible = false
                };
                Canvas.SetTop(line, top);
                dayCanvas.Children.Add(line);
            }

            // ── Ligne de l'heure courante (aujourd'hui uniquement) ──
            Border? nowLineRef = null;
            if (dayCol.IsToday)
            {
                // Minutes are scaled by the normal hour height, the same convention the
                // appointment blocks use.
                double nowY = HourToPixel(DateTime.Now.Hour, dayStart, dayEnd) + (DateTime.Now.Minute / 60.0) * _hourHeightNormal;

                var nowDot = new Border
                {
                    Width  = 10,
                    Height = 10,
                    CornerRadius = new CornerRadius(5),
                    Background   = Brush.Parse("#E74C3C"),
                    IsHitTestVisible = false
                };
                Canvas.SetTop(nowDot,  nowY - 5);
                Canvas.SetLeft(nowDot, TimeColumnWidth - 12);
                timeAxisCanvas.Children.Add(nowDot);

                nowLineRef = new Border
                {
                    Height           = 2,
                    Background       = Brush.Parse("#E74C3C"),
                    IsHitTestVisible = false
                };
                Canvas.SetTop(nowLineRef,  nowY);
                Canvas.SetLeft(nowLineRef, 0);
                dayCanvas.Children.Add(nowLineRef);
            }

            // ── Blocs RDV avec gestion chevauchements ────
            var apptList   = dayCol.Appointments.ToList();   // Snapshot
            var apptLayouts = ComputeApptLayouts(apptList);
            var apptBlocksForCanvas = new List<(Border block, int col, int numColsOverlap)>();

            foreach (var (vm, col, colCount) in apptLayouts)
            {
                int    startMinOfDay = vm.StartTime.Hour * 60 + vm.StartTime.Minute;
                double startY  = AdaptiveMinutesToPixel(startMinOfDay, dayStart, dayEnd);
                // Short appointments still get at least MinSlotHeight so they stay clickable and
                // readable.
                double height  = Math.Max(
                    AdaptiveMinutesToPixel(startMinOfDay + vm.DurationMinutes, dayStart, dayEnd) - startY,
                    MinSlotHeight);

                // Stored on the slot view model; the drag ghost takes its height from
                // HeightPixels.
                vm.TopOffset      = startY;
                vm.HeightPixels   = height;

                var block = BuildAppointmentBlock(vm, height);
                Canvas.SetTop(block,  startY);
                Canvas.SetLeft(block, 2);
                apptBlocksForCanvas.Add((block, col, colCount));

                // ── Hover sur le RDV (hors drag) ─────────
                block.PointerEntered += (_, _) => { if (!_isDragging) block.Opacity = 0.82; };
                block.PointerExited  += (_, _) => { if (!_isDragging) block.Opacity = 1.00; };

                // ── ToolTip ──────────────────────────────
                string locStr = string.IsNullOrWhiteSpace(vm.Location) ? "" : $"\n📍 {vm.Location}";
                ToolTip.SetTip(block,
                    $"{vm.PatientName} — {vm.TypeLabel}{locStr}\n" +
                    $"{vm.StartTime:HH:mm} • {vm.DurationMinutes} min\n" +
                    "Glisser pour déplacer · Clic droit pour options");

                // ── DRAG : press → drag → release dans ce même bloc grâce au pointer capture ──
                // Capture de vm.Id en local pour les lambdas (évite tout probème de fermeture sur la loop)
                var   capturedApptId = vm.Id;
                var   capturedAppt   = vm;    // le VM entier pour le ghost

                block.PointerPressed += (s, e) =>
                {
                    // handled = true coupe la propagation jusqu'à dayCanvas.PointerPressed (clic de création)
                    e.Handled = true;

                    var pt = e.GetCurrentPoint(block).Properties;
                    if (!pt.IsLeftButtonPressed) return;

                    _isDragPending  = true;   // seuil pas encore franchi
                    _isDragging     = false;
                    _dragApptId     = capturedApptId;
                    // Distance from the block's top to the press point, so the ghost keeps the
                    // same grab point while it follows the cursor.
                    _dragOffsetY    = e.GetPosition(dayCanvas).Y - Canvas.GetTop(block);
                    _dragBlock      = block;
                    _dragTargetDay  = capturedColIdx;
                    _dragTargetHour   = capturedAppt.StartTime.Hour;
                    // Starting target floored to the quarter hour (10:50 → 10:45). Move events
                    // overwrite it once the drag becomes active.
                    _dragTargetMinute = (capturedAppt.StartTime.Minute / 15) * 15; // snap 15min

                    // Capturer le pointer sur le bloc lui-même → toutes les PointerMoved/Released
                    // arrivent ici, même quand le curseur traverse d'autres blocs ou sort de la grille
                    e.Pointer.Capture(block);
                };

                // PointerMoved/Released : handlers sur le BLOC, actifs grâce au pointer capture
                block.PointerMoved += (s, e) =>
                {
                    if (!_isDragPending && !_isDragging) return;

                    // Garde de sécurité : si le bouton n'est plus pressé, annuler
                    if (!e.GetCurrentPoint(block).Properties.IsLeftButtonPressed)
                    {
                        CancelDrag();
                        return;
                    }

                    // Position dans le bodyGrid → conversion en (jour, heure, minute)
                    var gridPos  = e.GetPosition(_bodyGrid!);
                    // Day column width inside the body grid. Both Max calls keep it non-zero
                    // before the first layout or with no day. Example: 756 px wide, 7 days → (756
                    // − 56) / 7 = 100.
                    double colW  = Math.Max(_bodyGrid!.Bounds.Width - TimeColumnWidth, 1) / Math.Max(_dayCanvases.Count, 1);

                    // Seuil minimal 8px avant d'activer le drag (distinguer clic vs drag)
                    if (!_isDragging)
                    {
                        double origY   = Canvas.GetTop(_dragBlock!);
                        // The day canvas sits in the body grid's single row under a border with no
                        // top thickness, so canvas Y and grid Y share an origin. Only vertical
                        // movement counts toward the 8 px, so a purely horizontal drag never
                        // starts.
                        double distY   = Math.Abs(gridPos.Y - (origY + _dragOffsetY));
                        if (distY < 8) return;  // pas encore assez loin

                        // Activation du drag
                        _isDragging      = true;
                        _isDragPending   = false;
                        _dragBlock!.Opacity           = 0.20;
                        _dragBlock.IsHitTestVisible   = false;

                        // Cacher les highlights de créneau
                        foreach (var hr in _hoverRects) hr.IsVisible = false;

                        if (_dragOverlay is not null)
                        {
                            // Created lazily at threshold time, and only if an overlay exists.
                            _ghostBlock = BuildAppointmentBlock(capturedAppt, Math.Max(capturedAppt.HeightPixels - 2, 22));
                            _ghostBlock.IsHitTestVisible = false;
                            _ghostBlock.Width   = Math.Max(colW - 4, 20);
                            _dragOverlay.Children.Add(_ghostBlock);
                        }
                    }

                    // Calcul du créneau cible
                    int    newDay = Math.Clamp((int)((gridPos.X - TimeColumnWidth) / colW), 0, _dayCanvases.Count - 1);
                    int    rawTotalMin = Math.Clamp(
                        PixelToTotalMinutes15(gridPos.Y - _dragOffsetY, dayStart, dayEnd),
                        dayStart * 60,
                        (dayEnd - 1) * 60 + 45); // max = (dayEnd-1):45
                    int    newHour     = rawTotalMin / 60;
                    int    newMinute   = rawTotalMin % 60;

                    // Validité = on est dans la zone normale (entre 6h et 20h)
                    double yInBody = gridPos.Y - _dragOffsetY;
                    // Only the final drop is cancelled when outside the range. Out-of-range
                    // positions still produce a clamped target so the ghost keeps moving. The test
                    // uses the block's top edge (cursor minus the grab offset) and needs the X
                    // position to be over a day column.
                    _dragIsInValidZone = gridPos.X > TimeColumnWidth
                                      && gridPos.X < _bodyGrid!.Bounds.Width
                                      && yInBody > HourToPixel(dayStart, dayStart, dayEnd)
                                      && yInBody < HourToPixel(dayEnd,   dayStart, dayEnd);

                    _dragTargetDay    = newDay;
                    _dragTargetHour   = newHour;
                    _dragTargetMinute = newMinute;

                    // Déplacer le ghost dans le bon jour et ajuster la largeur
                    if (_ghostBlock is not null)
                    {
                        // The overlay spans the time axis as well, so the ghost's X includes
                        // TimeColumnWidth plus the day offset.
                        Canvas.SetLeft(_ghostBlock, TimeColumnWidth + newDay * colW + 2);
                        Canvas.SetTop(_ghostBlock, TotalMinutesToPixel(rawTotalMin, dayStart, dayEnd) + 1);
                        _ghostBlock.Width = Math.Max(colW - 4, 20);
                        // Opacité réduite si le drop serait hors zone valide
                        _ghostBlock.Opacity = _dragIsInValidZone ? 0.75 : 0.3;
                    }
                };

                block.PointerReleased += async (s, e) =>
                {
                    // Clic simple = tap (seuil de 8px non franchi) → ouvrir la modification
                    if (_isDragPending && !_isDragging)
                    {
                        _isDragPending = false;
                        e.Pointer.Capture(null);
                        if (DataContext is PlanningViewModel tapVm)
                            tapVm.OnAppointmentClicked(capturedApptId);
                        return;
                    }
                    if (!_isDragging) return;
                    await FinalizeDragAsync(e, dayStart, dayEnd);
                };

                // ── Menu contextuel clic droit ───────────
                var ctxMenu   = new ContextMenu();
                var miEdit    = new MenuItem { Header = "✏️ Modifier" };
                var miDupli   = new MenuItem { Header = "👥 Mettre un autre rendez-vous sur cette plage horaire" };
                var miDel     = new MenuItem { Header = "🗑️ Supprimer" };
                var miFacGen  = new MenuItem { Header = "📄 Générer la facture" };
                var miAcquit  = new MenuItem { Header = "✅ Acquitter la facture" };

                miEdit.Click += (_, _) =>
                {
                    if (DataContext is PlanningViewModel editVm) editVm.OnAppointmentClicked(capturedApptId);
                };
                miDupli.Click += async (_, _) =>
                {
                    await OnDupliquerPlageHoraireClick(capturedAppt);
                };
                miDel.Click += async (_, _) =>
                {
                    await OnDeleteAppointmentClick(capturedApptId);
                };
                miFacGen.Click += async (_, _) =>
                {
                    await OnGenererFactureClick(capturedApptId);
                };
                miAcquit.Click += async (_, _) =>
                {
                    await OnAcquitterFactureClick(capturedApptId);
                };

                ctxMenu.Items.Add(miEdit);
                ctxMenu.Items.Add(miDupli);
                ctxMenu.Items.Add(miDel);
                ctxMenu.Items.Add(new Separator());
                ctxMenu.Items.Add(miFacGen);
                ctxMenu.Items.Add(miAcquit);
                block.ContextMenu = ctxMenu;

                dayCanvas.Children.Add(block);
            }

            // Adapter les blocs RDV et les highlights quand le body est rendu / redimensionné
            dayCanvas.SizeChanged += (_, sizeArgs) =>
            {
                // Canvas children get no width from layout, so block, hover and now-line widths
                // are set here from the measured canvas width. The first zero-width pass is
                // skipped. Example: 104 px, 2 overlapping → 50 px per column, blocks 48.5 px wide
                // at left 2 and 52.
                if (sizeArgs.NewSize.Width <= 0) return;
                double canvasW = sizeArgs.NewSize.Width;
                double pad     = 4;
                foreach (var (blk, colIdx, colCount) in apptBlocksForCanvas)
                {
                    double ColW     = (canvasW - pad) / Math.Max(colCount, 1);
                    double colGap   = colCount > 1 ? 1.5 : 0;   // séparateur entre colonnes du même créneau
                    blk.Width       = Math.Max(ColW - colGap, 10);
                    Canvas.SetLeft(blk, 2 + colIdx * ColW);
                }
                hoverRect.Width = Math.Max(canvasW - pad, 10);
                if (nowLineRef is not null) nowLineRef.Width = canvasW;
            };

            // Bordure périphérique droite
            var dayBorder = new Border
            {
                BorderBrush     = Brush.Parse("#E0E0E0"),
                BorderThickness = new Avalonia.Thickness(0, 0, dayIdx < dayCols.Count - 1 ? 1 : 0, 0),
                Child           = dayCanvas
            };
            Grid.SetColumn(dayBorder, dayIdx + 1);
            bodyGrid.Children.Add(dayBorder);
        }

        // ── Overlay de drag ────────────────────────────────
        _dragOverlay = new Canvas { IsHitTestVisible = false };
        Grid.SetColumn(_dragOverlay, 0);
        Grid.SetColumnSpan(_dragOverlay, dayCols.Count + 1);
        bodyGrid.Children.Add(_dragOverlay);

        // ── Positionner la bodyGrid dans le ScrollViewer ──
        // On vide CalendarGrid avant d'y ajouter la nouvelle grille.
        CalendarGrid.Children.Clear();
        CalendarGrid.Children.Add(bodyGrid);

        _logger?.LogInformation(
            "Grille calendrier construite : {Days} colonnes, {Height}px, HourHeight={HH}px",
            dayCols.Count, totalHeight, _hourHeightNormal);

        // Scroll vers 06h pour voir l'heure de travail principale
        Dispatcher.UIThread.Post(() =>
        {
            // Equals HourToPixel(dayStart), because the hours before dayStart are always compact.
            // The post at Loaded priority runs after the new grid is laid out, so the scroll
            // resets to dayStart after every rebuild, zoom included.
            double yTop = dayStart * HourHeightCompact;
            CalendarScrollViewer.Offset =
                new Avalonia.Vector(CalendarScrollViewer.Offset.X, yTop);
        }, DispatcherPriority.Loaded);
    }

    // ── Finalisation du drag ──────────────────────────────────────────

    private async Task FinalizeDragAsync(PointerReleasedEventArgs e, int dayStart, int dayEnd)
    {
        // Libérer le pointer capture → remet l'état normal des événements
        e.Pointer.Capture(null);

        _isDragging = false;
        _isDragPending = false;

        // Supprimer le ghost
        if (_dragOverlay is not null && _ghostBlock is not null)
            _dragOverlay.Children.Remove(_ghostBlock);
        _ghostBlock = null;

        // Restaurer l'opacité du bloc original
        if (_dragBlock is not null)
        {
            _dragBlock.Opacity            = 1.0;
            _dragBlock.IsHitTestVisible   = true;
        }

        // Nettoyer les hover rects
        foreach (var hr in _hoverRects) hr.IsVisible = false;
        _dragBlock = null;

        // ── Annulation si drop hors zone 06h-20h ──
        if (!_dragIsInValidZone)
        {
            _logger?.LogInformation("RDV {Id} : drop hors zone valide → annulation", _dragApptId);
            return;
        }

        if (DataContext is not PlanningViewModel vm) return;
        // DayColumns may have changed during the drag, so the index is checked again before use.
        if (_dragTargetDay < 0 || _dragTargetDay >= vm.DayColumns.Count) return;

        var newDate   = vm.DayColumns[_dragTargetDay].Date;
        var newLocalDt = newDate.Date.AddHours(_dragTargetHour).AddMinutes(_dragTargetMinute);

        var apptService = App.Services?.GetService<IAppointmentService>();
        if (apptService is null) return;

        try
        {
            var appt = await apptService.GetByIdAsync(_dragApptId);
            if (appt is null) return;

            // The target is built in local time from the column date. It is converted to UTC only
            // at save time; converting earlier would shift the hour added above.
            appt.StartTime = newLocalDt.ToUniversalTime();   // ToUniversalTime ici, pas auparavant
            appt.UpdatedAt = DateTime.UtcNow;
            await apptService.UpdateAsync(appt);

            _logger?.LogInformation("RDV {Id} déplacé → {NewTime} (local)", _dragApptId, newLocalDt);
            // Rebuilds the grid, which replaces the block restored above with one at the new time.
            await vm.RefreshAfterSaveAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Erreur lors du déplacement du RDV {Id}", _dragApptId);
        }
    }

    /// <summary>
    /// Same cleanup as FinalizeDragAsync, without saving.
    /// </summary>
    private void CancelDrag()
    {
        _isDragging    = false;
        _isDragPending = false;

        if (_dragOverlay is not null && _ghostBlock is not null)
            _dragOverlay.Children.Remove(_ghostBlock);
        _ghostBlock = null;

        if (_dragBlock is not null)
        {
            _dragBlock.Opacity          = 1.0;
            _dragBlock.IsHitTestVisible = true;
        }
        // Nettoyer les hover rects
        foreach (var hr in _hoverRects) hr.IsVisible = false;
        _dragBlock = null;
    }

    // ── Conversions pixel ↔ heure ─────────────────────────────────────

    /// <summary>
    /// Convertit une heure (entière) en pixels Y dans la grille.
    /// - Heures avant <paramref name="dayStart"/> : espace compressé (HourHeightCompact = 14px/h)
    /// - Heures dans [dayStart, dayEnd]             : espace normal (_hourHeightNormal = 48px/h, zoomable)
    /// - Heures après   <paramref name="dayEnd"/>   : espace compressé (HourHeightCompact = 14px/h)
    /// </summary>
    private double HourToPixel(int hour, int dayStart, int dayEnd)
    {
        // Hours map to Y in three pieces, joined end to end so there is no jump at either
        // boundary: compact below dayStart, normal up to dayEnd, compact after it. With the
        // defaults (6, 20, 48 px/h): hour 6 → 84, hour 20 → 84 + 14×48 = 756, hour 24 → 756 + 4×14
        // = 812.
        if (hour <= dayStart)
            return hour * HourHeightCompact;

        double topEdge = dayStart * HourHeightCompact;
        if (hour <= dayEnd)
            return topEdge + (hour - dayStart) * _hourHeightNormal;

        double normalRangeHeight = (dayEnd - dayStart) * _hourHeightNormal;
        return topEdge + normalRangeHeight + (hour - dayEnd) * HourHeightCompact;
    }

    /// <summary>
    /// Hauteur totale du canvas selon l'espace adaptatif.
    /// </summary>
    private double CalcTotalHeight(int dayStart, int dayEnd)
        => dayStart * HourHeightCompact
         + (dayEnd - dayStart) * _hourHeightNormal
         + (24 - dayEnd) * HourHeightCompact;

    /// <summary>
    /// Calcule pour chaque RDV une position en colonnes pour éviter les superpositions <b>visuelles</b>.
    /// Méthode : sweep temporel avec attribution de slot de colonne libre en temps réel.
    /// </summary>
    /// <param name="appts">Liste des RDV du jour.</param>
    /// <returns>Pour chaque RDV : <c>(appt, columnIndex, numColsInOverlap)</c></returns>
    private static List<(AppointmentSlotViewModel appt, int col, int numCols)> ComputeApptLayouts(
        List<AppointmentSlotViewModel> appts)
    {
        if (appts.Count == 0) return [];

        // Trier par heure de début
        var sorted = appts
            .OrderBy(a => a.StartTime.Hour * 60 + a.StartTime.Minute)
            .ToList();

        var colOf    = new Dictionary<Guid, int>();   // appt.Id → colonne assignée
        var slotEnd  = new List<(int endMin, int col)>();  // slots actifs : (finMinutes, col)

        foreach (var appt in sorted)
        {
            int startMin = appt.StartTime.Hour * 60 + appt.StartTime.Minute;
            int endMin   = startMin + appt.DurationMinutes;

            // Supprimer les slots déjà terminés à cet instant
            slotEnd.RemoveAll(s => s.endMin <= startMin);

            // Trouver le premier index de colonne libre
            var occupied = slotEnd.Select(s => s.col).ToHashSet();
            int newCol   = 0;
            while (occupied.Contains(newCol)) newCol++;

            colOf[appt.Id] = newCol;
            slotEnd.Add((endMin, newCol));
        }

        // Pour chaque appt : combien de cols réelles existent dans ses créneaux de chevauchement ?
        var numColsOf = new Dictionary<Guid, int>();
        foreach (var appt in sorted)
        {
            int startMin = appt.StartTime.Hour * 60 + appt.StartTime.Minute;
            int endMin   = startMin + appt.DurationMinutes;

            int maxCol = sorted
                .Where(other => {
                    int os = other.StartTime.Hour * 60 + other.StartTime.Minute;
                    int oe = os + other.DurationMinutes;
                    return os < endMin && startMin < oe;
                })
                .Max(other => colOf[other.Id]);
            numColsOf[appt.Id] = maxCol + 1;
        }

        return sorted.Select(a => (a, colOf[a.Id], numColsOf[a.Id])).ToList();
    }

    /// <summary>
    /// Construit un bloc visuel de RDV.
    /// La hauteur contraint la quantité de texte affichée (titre seul si &lt; 40px).
    /// </summary>
    private Border BuildAppointmentBlock(AppointmentSlotViewModel appt, double height)
    {
        // TypeColor must be a colour string that Brush.Parse accepts.
        var accentBrush = Brush.Parse(appt.TypeColor);
        var block = new Border
        {
            Background      = accentBrush,
            BorderBrush     = accentBrush,
            BorderThickness = new Avalonia.Thickness(3, 0, 0, 0),
            CornerRadius    = new CornerRadius(3),
            Padding         = new Avalonia.Thickness(5, 3),
            Height          = height - 2,
            Cursor          = new Cursor(StandardCursorType.Hand),
            ClipToBounds    = true
        };

        var stack = new StackPanel { Spacing = 1 };
        bool hasLocation = !string.IsNullOrWhiteSpace(appt.Location);

        // Text shrinks with height. Grid blocks are at least MinSlotHeight, so the two smallest
        // branches are reached only by the drag ghost, whose height can go down to 22.
        if (height >= 40)
        {
            stack.Children.Add(new TextBlock
            {
                Text       = appt.PatientName,
                FontSize   = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap
            });
            string line2 = hasLocation
                ? $"{appt.TypeLabel} • {appt.Location}"
                : appt.TypeLabel;
            stack.Children.Add(new TextBlock
            {
                Text       = line2,
                FontSize   = 10,
                FontStyle  = FontStyle.Italic,
                Foreground = Brushes.WhiteSmoke,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap
            });
        }
        else if (height >= MinSlotHeight)
        {
            string line = hasLocation
                ? $"{appt.PatientFirstName} • {appt.TypeLabel} • {appt.Location}"
                : $"{appt.PatientFirstName} • {appt.TypeLabel}";
            stack.Children.Add(new TextBlock
            {
                Text       = line,
                FontSize   = 10,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap
            });
        }
        else if (height >= 16)
        {
            stack.Children.Add(new TextBlock
            {
                Text       = $"{appt.PatientFirstName} • {appt.TypeLabel}",
                FontSize   = 9,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap
            });
        }
        else
        {
            stack.Children.Add(new TextBlock
            {
                Text       = appt.PatientFirstName,
                FontSize   = 9,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap
            });
        }

        block.Child = stack;
        return block;
    }

    /// <summary>
    /// Gère le clic sur un jour du calendrier.
    /// Ouvre le formulaire de création si ce n'est pas un clic de drag,
    /// et arrondit l'heure au pas de ¼ d'heure (0, 15, 30 ou 45 min).
    /// </summary>
    private void OnDayCanvasPressed(
        object sender,
        PointerPressedEventArgs e,
        DayColumnViewModel dayCol,
        int dayStart,
        int dayEnd)
    {
        if (DataContext is not PlanningViewModel vm) return;
        // Presses already handled by an appointment block must not also create an appointment.
        if (e.Handled) return; // Un bloc RDV est intercepteur — bloquer la création ici

        if (sender is not Canvas canvas) return;

        // Seulement le bouton gauche initie la création
        if (!e.GetCurrentPoint(canvas).Properties.IsLeftButtonPressed) return;

        var point = e.GetPosition(canvas);
        int hour  = PixelToHour(point.Y, dayStart, dayEnd);
        // PixelToMinutes stays within 0–59, but rounding can give 60. AddMinutes then rolls it
        // into the next hour (10:53 → 11:00).
        int minute = (int)(Math.Round(PixelToMinutes(point.Y, hour, dayStart, dayEnd) / 15.0) * 15);

        var slotDateTime = dayCol.Date.Date.AddHours(hour).AddMinutes(minute);
        vm.OnSlotClicked(slotDateTime);
    }

    private int PixelToHour(double pixel, int dayStart, int dayEnd)
    {
        double topEdge    = dayStart * HourHeightCompact;
        double bottomEdge = topEdge + (dayEnd - dayStart) * _hourHeightNormal;

        if (pixel < topEdge)
            return (int)(pixel / HourHeightCompact);
        if (pixel < bottomEdge)
            return dayStart + (int)((pixel - topEdge) / _hourHeightNormal);

        return dayEnd + (int)((pixel - bottomEdge) / HourHeightCompact);
    }

    private double PixelToMinutes(double pixel, int hour, int dayStart, int dayEnd)
    {
        // In the compact hours a click always resolves to the full hour.
        if (hour < dayStart || hour >= dayEnd) return 0; // Zone compressée (<6h ou ≥20h) → pas de minutes
        
        double topEdge  = dayStart * HourHeightCompact;
        return Math.Clamp((pixel - topEdge - (hour - dayStart) * _hourHeightNormal) / _hourHeightNormal * 60, 0, 59);
    }

    /// <summary>
    /// Convertit un pixel Y en minutes totales depuis minuit, snappé au quart d'heure (0, 15, 30, 45).
    /// Valide partout (espace compressé + normal).
    /// </summary>
    private int PixelToTotalMinutes15(double pixel, int dayStart, int dayEnd)
    {
        double topEdge    = dayStart * HourHeightCompact;
        double bottomEdge = topEdge + (dayEnd - dayStart) * _hourHeightNormal;

        double rawMinutes;
        if (pixel < topEdge)
            rawMinutes = (pixel / HourHeightCompact) * 60;
        else if (pixel < bottomEdge)
            rawMinutes = dayStart * 60 + ((pixel - topEdge) / _hourHeightNormal) * 60;
        else
            rawMinutes = dayEnd * 60 + ((pixel - bottomEdge) / HourHeightCompact) * 60;

        // Rounds to the nearest quarter hour, so the result can land on the next hour. Example
        // with the defaults: pixel 100 → 6×60 + (16/48)×60 = 380 min → 25.33 quarters → 375 =
        // 06:15.
        return (int)(Math.Round(rawMinutes / 15.0) * 15);
    }

    /// <summary>
    /// Convertit un total de minutes depuis minuit en pixel Y dans la grille.
    /// </summary>
    private double TotalMinutesToPixel(int totalMinutes, int dayStart, int dayEnd)
    {
        int h = totalMinutes / 60;
        int m = totalMinutes % 60;
        // Minutes are scaled by the normal hour height, so the result matches the grid only for
        // times inside the normal range. The drag and hover callers clamp to that range before
        // calling.
        return HourToPixel(h, dayStart, dayEnd) + (m / 60.0) * _hourHeightNormal;
    }

    /// <summary>
    /// Convertit un total de minutes depuis minuit en pixel Y, avec l'échelle de la zone concernée.
    /// </summary>
    private double AdaptiveMinutesToPixel(double totalMinutes, int dayStart, int dayEnd)
    {
        double hours      = totalMinutes / 60.0;
        double topEdge    = dayStart * HourHeightCompact;
        double bottomEdge = topEdge + (dayEnd - dayStart) * _hourHeightNormal;

        if (hours <= dayStart)
            return hours * HourHeightCompact;
        if (hours <= dayEnd)
            return topEdge + (hours - dayStart) * _hourHeightNormal;
        return bottomEdge + (hours - dayEnd) * HourHeightCompact;
    }

    // ── Ouverture RDV (événements déclenchés par le ViewModel) ──────

    private async void OnCreateAppointmentRequested(object? sender, DateTime dateHint)
    {
        if (DataContext is not PlanningViewModel vm) return;
        await OpenAppointmentWindowAsync(dateHint: dateHint, vm: vm);
    }

    private async void OnEditAppointmentRequested(object? sender, Guid appointmentId)
    {
        if (DataContext is not PlanningViewModel vm) return;
        await OpenAppointmentWindowAsync(appointmentId: appointmentId, vm: vm);
    }

    /// <summary>
    /// Ouvre la fenêtre de formulaire RDV en mode Création ou Édition.
    /// Service Locator pur : le ViewModel est récupéré dans le ServiceProvider DI.
    /// </summary>
    private async Task OpenAppointmentWindowAsync(
        Guid?     appointmentId = null,
        DateTime? dateHint      = null,
        PlanningViewModel? vm  = null,
        int?      durationHint = null)
    {
        _logger?.LogInformation(
            "OpenAppointmentWindowAsync — AppointmentId={Id}, DateHint={DateHint} (Kind={Kind}), DurationHint={Duration}",
            appointmentId, dateHint, dateHint?.Kind, durationHint);

        try
        {
            // Résolu depuis le DI → toutes ses dépendances sont injectées auto
            var editVm = App.Services?.GetRequiredService<AppointmentEditViewModel>();
            // Reached only when App.Services is null, because GetRequiredService throws rather
            // than returning null.
            if (editVm is null)
            {
                _logger?.LogError("AppointmentEditViewModel est null après résolution DI");
                return;
            }

            await editVm.InitializeAsync(appointmentId, dateHint, durationHint);
            _logger?.LogInformation(
                "InitializeAsync terminé — Mode={Mode}, StartDate={StartDate}, StartTime={StartTime}",
                editVm.IsCreateMode ? "CREATE" : "EDIT", editVm.StartDate, editVm.StartTime);

            // Résoudre la fenêtre par le DI aussi — elle pourrait avoir des dépendances
            var window = App.Services?.GetRequiredService<Planning.Windows.AppointmentEditWindow>()
                         ?? new Planning.Windows.AppointmentEditWindow(null, null, null);
            window.DataContext = editVm;

            var owner  = TopLevel.GetTopLevel(this) as global::Avalonia.Controls.Window;
            var result = await window.ShowDialog<bool?>(owner);

            _logger?.LogInformation("ShowDialog fermé — Résultat={Result}", result);

            // The grid is refreshed only when the dialog reports a save.
            if (result == true)
                await vm!.RefreshAfterSaveAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex,
                "Exception dans OpenAppointmentWindowAsync — Type={ExType}, Message={Message}",
                ex.GetType().Name, ex.Message);

            var errDialog = new ContentDialog
            {
                Title               = "❌ Impossible d'ouvrir le formulaire",
                Content             = "Une erreur est survenue : " + ex.Message,
                CloseButtonText     = "OK"
            };
            await errDialog.ShowAsync();
        }
    }

    // ── Ouverture formulaire RDV depuis le bouton ──────────────────────

    private async void OnNewAppointmentClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not PlanningViewModel vm) return;
        // Local today at 09:00, independent of the displayed week.
        var defaultStart = DateTime.Today.AddHours(9);   // aujourd'hui 9h
        _logger?.LogInformation("Ouverture formulaire nouveau RDV via bouton toolbar");
        await OpenAppointmentWindowAsync(dateHint: defaultStart, vm: vm);
    }

    // ── Suppression RDV via menu contextuel ──────────────────────────

    private async Task OnDeleteAppointmentClick(Guid appointmentId)
    {
        try
        {
            var apptService    = App.Services?.GetService<IAppointmentService>();
            var factureService = App.Services?.GetService<IFactureService>();
            if (apptService is null) return;

            var appointment = await apptService.GetByIdAsync(appointmentId);
            if (appointment is null) return;

            // Recurring appointments ask first. Primary deletes the series, None cancels, and
            // Secondary falls through to the single-appointment confirmation below.
            if (appointment.RecurrenceGroupId.HasValue)
            {
                var result = await new ContentDialog
                {
                    Title               = "🗓️ Rendez-vous récurrent",
                    Content             = "Ce rendez-vous fait partie d'une série. Que souhaitez-vous supprimer ?",
                    PrimaryButtonText   = "📅 Toute la série (RDV futurs)",
                    SecondaryButtonText = "🗑️ Ce rendez-vous uniquement",
                    CloseButtonText     = "❌ Annuler",
                    DefaultButton       = ContentDialogButton.Close
                }.ShowAsync();

                if (result == ContentDialogResult.None) return;

                if (result == ContentDialogResult.Primary)
                {
                    // Passes this appointment's start time; the returned list drives the invoice
                    // cleanup.
                    var deleted = await apptService.DeleteRecurrenceGroupFromAsync(
                        appointment.RecurrenceGroupId.Value, appointment.StartTime);
                    if (factureService is not null)
                    {
                        foreach (var appt in deleted)
                        {
                            var fac = await factureService.GetByAppointmentIdAsync(appt.Id);
                            // Only pending invoices are removed. Paid invoices stay even though
                            // their appointment is gone.
                            if (fac is not null && fac.Status == FactureStatus.Pending)
                                await factureService.DeleteAsync(fac.Id);
                        }
                    }
                    _logger?.LogInformation(
                        "Série {GroupId} : {Count} RDV futurs supprimés via menu contextuel",
                        appointment.RecurrenceGroupId.Value, deleted.Count);

                    if (DataContext is PlanningViewModel vmSeries)
                        await vmSeries.RefreshAfterSaveAsync();
                    return;
                }
            }

            var confirm = await new ContentDialog
            {
                Title               = "⚠️ Supprimer le rendez-vous",
                Content             = "Êtes-vous sûr ? Si une facture en attente est liée à ce rendez-vous, elle sera également supprimée.",
                PrimaryButtonText   = "🗑️ Oui, supprimer",
                CloseButtonText     = "❌ Annuler",
                DefaultButton       = ContentDialogButton.Close
            }.ShowAsync();

            if (confirm != ContentDialogResult.Primary) return;

            // Supprime la facture Pending liée si elle existe
            if (factureService is not null)
            {
                // The pending invoice is removed before the appointment it references.
                var facture = await factureService.GetByAppointmentIdAsync(appointmentId);
                if (facture?.Status == FactureStatus.Pending)
                    await factureService.DeleteAsync(facture.Id);
            }

            await apptService.DeleteAsync(appointmentId);
            _logger?.LogInformation("RDV {Id} supprimé via menu contextuel", appointmentId);

            if (DataContext is PlanningViewModel vm)
                await vm.RefreshAfterSaveAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Erreur lors de la suppression du RDV {Id}", appointmentId);
        }
    }

    // ── Acquittement facture via menu contextuel ─────────────────────

    private async Task OnAcquitterFactureClick(Guid appointmentId)
    {
        try
        {
            var factureService = App.Services?.GetService<IFactureService>();
            if (factureService is null) return;

            var facture = await factureService.GetByAppointmentIdAsync(appointmentId);
            if (facture is null)
            {
                await new ContentDialog
                {
                    Title          = "ℹ️ Aucune facture",
                    Content        = "Aucune facture n'est liée à ce rendez-vous.",
                    CloseButtonText = "OK"
                }.ShowAsync();
                return;
            }

            facture.Status   = FactureStatus.Paid;
            facture.PaidAt   = DateTime.UtcNow;
            facture.UpdatedAt = DateTime.UtcNow;
            await factureService.UpdateAsync(facture);

            _logger?.LogInformation("Facture {InvoiceNumber} acquittée via menu contextuel", facture.InvoiceNumber);

            if (DataContext is PlanningViewModel vm)
                await vm.RefreshAfterSaveAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Erreur lors de l'acquittement de la facture pour le RDV {Id}", appointmentId);
        }
    }

    // ── Mettre un autre RDV sur la même plage horaire ─────────────────

    private async Task OnDupliquerPlageHoraireClick(AppointmentSlotViewModel appt)
    {
        if (DataContext is not PlanningViewModel vm) return;

        _logger?.LogInformation(
            "Double RDV — plage {StartTime} ({Duration} min)",
            appt.StartTime, appt.DurationMinutes);

        await OpenAppointmentWindowAsync(
            dateHint:     appt.StartTime,
            vm:           vm,
            durationHint: appt.DurationMinutes);
    }

    // ── Génération manuelle de facture ─────────────────────────────

    private async Task OnGenererFactureClick(Guid appointmentId)
    {
        try
        {
            var factureService = App.Services?.GetService<IFactureService>();
            var apptService    = App.Services?.GetService<IAppointmentService>();
            var authService    = App.Services?.GetService<IAuthService>();
            if (factureService is null || apptService is null || authService is null) return;

            // At most one invoice per appointment: an existing one stops generation before any
            // number is allocated.
            var existing = await factureService.GetByAppointmentIdAsync(appointmentId);
            if (existing is not null)
            {
                await new ContentDialog
                {
                    Title           = "ℹ️ Facture déjà générée",
                    Content         = $"La facture {existing.InvoiceNumber} existe déjà pour ce rendez-vous.",
                    CloseButtonText = "OK"
                }.ShowAsync();
                return;
            }

            var appointment = await apptService.GetByIdAsync(appointmentId);
            if (appointment is null) return;

            // An invoice needs a patient, so this check comes before the invoice number is
            // generated.
            if (appointment.PatientId is null)
            {
                await new ContentDialog
                {
                    Title           = "⚠️ Aucun patient",
                    Content         = "Veuillez associer un patient à ce rendez-vous avant de générer la facture.",
                    CloseButtonText = "OK"
                }.ShowAsync();
                return;
            }

            var practitionerId = authService.CurrentUser?.Id ?? Guid.Empty;
            // Le compteur vit dans PractitionerSettings : la ligne doit exister pour qu'il avance.
            await App.Services!.GetRequiredService<IPractitionerSettingsService>().GetOrCreateAsync(practitionerId);
            var invoiceNumber  = await factureService.GenerateInvoiceNumberAsync(practitionerId);

            var facture = new Facture
            {
                Id              = Guid.NewGuid(),
                AppointmentId   = appointment.Id,
                PatientId       = appointment.PatientId,
                InvoiceNumber   = invoiceNumber,
                GeneratedAt     = DateTime.UtcNow,
                Amount          = appointment.Price,
                AppointmentType = (int)appointment.Type,
                AppointmentDate = appointment.StartTime,
                Status          = FactureStatus.Pending,
                CreatedAt       = DateTime.UtcNow,
                UpdatedAt       = DateTime.UtcNow,
                IsDeleted       = false
            };

            await factureService.CreateAsync(facture);
            _logger?.LogInformation("Facture {InvoiceNumber} générée manuellement pour RDV {AppointmentId}", invoiceNumber, appointmentId);

            await new ContentDialog
            {
                Title           = "✅ Facture générée",
                Content         = $"La facture {invoiceNumber} a été créée avec succès.",
                CloseButtonText = "OK"
            }.ShowAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Erreur lors de la génération de la facture pour le RDV {Id}", appointmentId);
        }
    }
}
