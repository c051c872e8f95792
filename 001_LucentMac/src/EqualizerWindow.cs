using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Lucent.Audio;
using Lucent.ClassicSkins;
using Lucent.Mac.Audio;
using Lucent.Mac.Editor;
using Lucent.Mac.Windows;
using Lucent.Settings;

namespace Lucent.Mac
{
    /// The equaliser window: every band's slider sits beside the frequency
    /// it shapes, and the curve beneath the sliders shows the response that
    /// setting asks for, to the dB.
    public partial class EqualizerWindow : Window
    {
        /// The dB scale the curve plots against.
        const double CurveRangeDb = 15;

        static EqualizerWindow _open;

        // The rendering surface the streaming part reports, mirrored here
        // because the window may be closed when a stream begins and opened
        // later — it catches up then.
        static StreamingEqualizerStatus _streaming;

        readonly AudioPlayer _player;
        readonly AppSettings _settings;
        readonly DispatcherTimer _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        readonly DispatcherTimer _headroomTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        readonly List<Slider> _bandSliders = new List<Slider>();

        EqualizerBands _bands;
        double _columnWidth;

        /// The player's column width the window fits to. null when the
        /// window stands alone.
        double? _fitWidth;

        const double PreampAndScaleWidth = 80;
        const double WidestColumn = 110;
        const double NarrowestFittedColumn = 12;
        const double SliderKnobWidth = 30;
        const double LabelGap = 4;

        bool _updating;

        // The sliders, preamp and curve glide when the whole set changes at once.
        const double GlideSeconds = 0.34;
        const double MostStagger = 0.22;
        bool _gliding;
        bool _glideFrameRequested;
        DateTime _glideStart;
        double _stagger;
        double[] _glideFrom;
        double[] _glideTo;
        double _preampFrom, _preampTo;
        EqualizerDesign _curveFrom;
        bool _revealColumns;
        double _widthFrom, _widthTo;

        int _curveBand;
        double _curveFromY, _curveFromDb;

        static Bitmap _icon;
        static bool _iconLoaded;
        ClassicEqualizer _classic;
        ClassicSurfaceView _classicView;
        object _lucentContent;
        readonly EqualizerSpectrum _spectrum;

        // A standalone EQ with no player to watch.
        public EqualizerWindow() : this(new AudioPlayer(), new AppSettings(), null) { }

        EqualizerWindow(AudioPlayer player, AppSettings settings, double? fitWidth)
        {
            InitializeComponent();
            // The faders draw with their own vertical template and its parts' themes, not the app's thin horizontal slider.
            (Resources["BandSliderEdge"], Resources["FaderMark"], Resources["BandThumb"]) = (CreateTrackRepeatButtonTheme(), CreateDividerTheme(), CreateFaderThumbTheme());
            PreampSlider.Template = new Avalonia.Controls.Templates.FuncControlTemplate<Slider>(BuildBandSliderTemplate);
            Chrome.UseLucentFrame(this);
            TitleIcon.Source = LucentIcon();
            _player = player;
            _settings = settings;
            _fitWidth = fitWidth;
            _glideFrom = _glideTo = [];
            _curveBand = -1;

            // The spectrum lies under the curve, filling the same frame.
            _spectrum = new EqualizerSpectrum(player.Capture);
            CurveFrame.Child = null;
            CurveFrame.Child = new Panel { Children = { _spectrum, CurveCanvas } };

            foreach (int count in EqualizerBands.Counts) {
                var chip = new RadioButton {
                    Theme = (ControlTheme)this.FindResource("SegmentButton"),
                    GroupName = "EqualizerBands", Content = count.ToString(), Tag = count
                };
                chip.Click += OnBandCountChosen;
                BandCountBar.Children.Add(chip);
            }
            PreampSlider.ValueChanged += OnPreampChanged;
            PreampSlider.AddHandler(InputElement.PointerPressedEvent, OnPreampPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
            PreampSlider.AddHandler(InputElement.PointerWheelChangedEvent, OnPreampWheel, RoutingStrategies.Tunnel);
            SliderArea.AddHandler(InputElement.PointerPressedEvent, OnSliderAreaMouseDown, RoutingStrategies.Tunnel, handledEventsToo: true);
            CurveFrame.PointerPressed += OnCurvePressed;
            CurveFrame.PointerMoved += OnCurveMoved;
            CurveFrame.PointerCaptureLost += OnCurveCaptureLost;
            CurveFrame.PointerExited += OnCurveExited;
            CurveFrame.PointerWheelChanged += OnCurveWheel;
            AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
            PositionChanged += OnPositionChanged;
            Closed += OnClosed;
            AudioTools.EditorPlayingChanged += OnEditorPlayingChanged;
            _saveTimer.Tick += OnSaveTimerTick;
            _headroomTimer.Tick += OnHeadroomTimerTick;
            _headroomTimer.Start();

            // The sliders show the standard bands for the stored count, as after a classic skin.
            Equalizer.ChangeBands(Eq, EqualizerBands.ForCount(Eq.BandCount));
            _player.Equalizer.Apply(Eq);
            FitHeader();
            BuildBands();
            ShowSettings();
            if (ClassicSkin is { } classic)
                SetClassicSkin(classic.Skin, classic.Zoom);
        }

        EqualizerSettings Eq => _settings.Equalizer;

        public static EqualizerWindow Current => _open;

        /// The streaming part's rendering surface for the track that's
        /// playing: the status row, and the action behind its button when
        /// there's one.
        public static void ShowStreaming(StreamingEqualizerStatus status)
        {
            // The same status arriving again doesn't redraw the hint. A status that arrives while
            // the window is closed is kept and shown when the window opens.
            if (_streaming == status)
                return;
            _streaming = status;
            _open?.ShowHint();
        }

        public static event EventHandler StreamingActionClicked;

        /// Opening while it's already open closes it instead.
        public static void Toggle(Window owner, AudioPlayer player, AppSettings settings,
                                  Action<bool> openChanged = null)
        {
            if (_open != null) {
                _open.Close();
                return;
            }
            Show(owner, player, settings, openChanged);
        }

        public static EqualizerWindow Show(Window owner, AudioPlayer player, AppSettings settings,
                                           Action<bool> openChanged = null)
        {
            if (_open != null) {
                // A window held by SingleWindow isn't brought forward. The caller is still told
                // the window is open.
                if (!SingleWindow.Holds(_open))
                    _open.Activate();
                openChanged?.Invoke(true);
                return _open;
            }

            var playerWindow = owner as MainWindow;
            var window = Create(player, settings, playerWindow?.PlayerColumnWidth);
            if (playerWindow != null)
                // Right of the player, continuing its single column: one
                // object on the screen, not a freestanding window.
                playerWindow.DockEqualizer(window);
            else
                window.PlaceOnScreen(owner);

            // The callback is hooked before the window is shown, so it hears about closing on
            // every path.
            window.Closed += (_, _) => openChanged?.Invoke(false);
            _open = window;
            window.Show(owner);
            openChanged?.Invoke(true);
            return window;
        }

        /// A window that isn't open.
        internal static EqualizerWindow Create(AudioPlayer player, AppSettings settings,
                                               double? fitWidth = null)
            => new EqualizerWindow(player, settings, fitWidth);

        internal EqualizerSpectrum Spectrum => _spectrum;

        /// The app icon, loaded once from the Assets folder. A bitmap, not a
        /// drawing.
        internal static Bitmap LucentIcon()
        {
            // The flag is set before loading, so a missing or unreadable file is tried only once
            // and gives null from then on.
            if (!_iconLoaded) {
                _iconLoaded = true;
                var path = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Lucent-64.png");
                try { _icon = File.Exists(path) ? new Bitmap(path) : null; }
                catch (Exception) { _icon = null; }
            }
            return _icon;
        }

        void BuildBands()
        {
            _bands = EqualizerBands.ForCount(Eq.BandCount);
            _spectrum.SetScale(
                _bands.Centres[0] / Math.Pow(2, _bands.SpacingOctaves / 2),
                _bands.SpacingOctaves * _bands.Count);

            // Column width: how narrow it may go depends on the band count.
            // A column below 34px wears a horizontally scaled layout and
            // keeps its natural look in the layout box.
            int narrowest = _bands.Count > 24 ? 22 : _bands.Count > 16 ? 26 : _bands.Count > 10 ? 32 : 40;
            if (_fitWidth is double fitted) {
                double inside = fitted - Frame.BorderThickness.Left - Frame.BorderThickness.Right
                                - SliderArea.Margin.Left - SliderArea.Margin.Right - PreampAndScaleWidth;
                // A fitted window may go down to 12 px per column, narrower than the band-count
                // minimums used when it stands alone.
                _columnWidth = Math.Clamp(Math.Floor(inside / _bands.Count),
                                          NarrowestFittedColumn, WidestColumn);
            }
            else {
                // Standing alone, the columns are sized to share the header's natural width.
                HeaderRow.Measure(Size.Infinity);
                double naturalInside = HeaderRow.DesiredSize.Width - SliderArea.Margin.Left
                                       - SliderArea.Margin.Right - PreampAndScaleWidth;
                _columnWidth = Math.Clamp(Math.Floor(naturalInside / _bands.Count),
                                          narrowest, Math.Max(narrowest, WidestColumn));
            }

            var sliderTemplate = (ControlTheme)Resources["BandSlider"];
            var labelTemplate = (ControlTheme)Resources["BandLabel"];
            // Many bands or narrow columns step the label font down to 9.
            int labelSize = _bands.Count >= 24 || _columnWidth < SliderKnobWidth ? 9 : 10;
            double widestLabel = _bands.Labels.Max(label => LabelWidth(label, labelSize));

            // The slider spans the full stack width, so its thumb's centre
            // travels beyond the column — that travel is the label's margin.
            // A column too narrow for its label shows a label only every
            // other column or so.
            int labelEvery = 1;
            // One label is shown per labelEvery columns, and at most every fourth column, even if
            // it still doesn't fit. For example, 20 px columns with a 30 px label plus the 4 px
            // gap need labelEvery = 2.
            while (labelEvery < 4 && labelEvery * _columnWidth < widestLabel + LabelGap)
                labelEvery++;
            // Each label may spill into its neighbours by half the amount it is wider than its
            // column. A 30 px label in a 20 px column gets −5 px side margins.
            double overhang = Math.Ceiling(Math.Max(0, widestLabel - _columnWidth) / 2);

            BandPanel.Children.Clear();
            _bandSliders.Clear();
            for (int i = 0; i < _bands.Count; i++) {
                string label = _bands.Labels[i];
                var slider = new Slider { Theme = sliderTemplate, Template = PreampSlider.Template, Tag = i };
                ToolTip.SetTip(slider, SpokenFrequency(label) + ". Double-click to reset.");
                slider.ValueChanged += OnBandChanged;
                slider.AddHandler(InputElement.PointerPressedEvent, OnBandPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
                slider.AddHandler(InputElement.PointerWheelChangedEvent,
                    (sender, e) => Nudge((Slider)sender, e), RoutingStrategies.Tunnel, handledEventsToo: false);

                Control sliderControl = slider;
                // Below 34 px, the slider is squeezed horizontally but never under 35 % of its
                // width. A 20 px column scales it by (20 − 4) / 30 ≈ 0.53.
                if (_columnWidth < 34) {
                    var transform = new LayoutTransformControl {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        LayoutTransform = new ScaleTransform(
                            Math.Max(0.35, (_columnWidth - 4) / SliderKnobWidth), 1)
                    };
                    transform.Child = slider;
                    sliderControl = transform;
                }

                var labelBlock = new TextBlock {
                    Theme = labelTemplate,
                    Text = label,
                    FontSize = labelSize,
                    Margin = new Thickness(-overhang, 6, -overhang, 0)
                };
                // Hidden labels are made transparent rather than removed, so every column keeps
                // the same height.
                if (i % labelEvery != 0)
                    labelBlock.Opacity = 0;   // reserves its slot

                var column = new StackPanel {
                    Width = _columnWidth,
                    Background = Brushes.Transparent,
                    Tag = i,
                    RenderTransform = new TranslateTransform()
                };
                column.Children.Add(sliderControl);
                column.Children.Add(labelBlock);
                int index = i;
                column.PointerEntered += (_, _) => ShowBandStatus(index);
                column.PointerExited += (_, _) => ShowHint();
                BandPanel.Children.Add(column);
                _bandSliders.Add(slider);
            }

            // Same width as the slider track, so the response curve's
            // centreline is the 0 dB line above.
            CurveFrame.Width = _columnWidth * _bands.Count;

            FitToContent();
        }

        double LabelWidth(string label, double size)
        {
            var family = this.TryFindResource("UiFont", out var resource)
                         && resource is FontFamily font ? font : FontFamily.Default;
            return new FormattedText(label, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, new Typeface(family), size, null).Width;
        }

        /// Called by the main window when the player's column is dragged.
        public void FitTo(double width)
        {
            // Classic skins lay themselves out, so fitting is skipped for them. A non-positive
            // width, or a change under half a pixel, also leaves the layout as it is.
            if (ClassicSkin is null && !(width <= 0) &&
                (_fitWidth is not { } old || !(Math.Abs(old - width) < 0.5))) {
                // A running glide is finished before rebuilding, because the rebuild replaces the
                // sliders and columns it animates.
                FinishGlide();
                _fitWidth = width;
                LayOutAgain();
            }
        }

        /// The player changed skin.
        public void FitToSkin()
        {
            if (ClassicSkin is null && _classic is null) {
                FinishGlide();
                LayOutAgain();
            }
        }

        void LayOutAgain()
        {
            // Both header narrowing steps are undone first, so FitHeader starts again from the
            // widest header.
            BandsLabel.IsVisible = true;
            BandsGroup.Margin = new Thickness(16, 0, 16, 0);
            FitHeader();
            BuildBands();
            ShowSettings();
        }

        /// How tall the content wants to be right now.
        internal double HeightNeeded
        {
            get {
                Frame.Measure(Size.Infinity);
                return Math.Ceiling(Frame.DesiredSize.Height);
            }
        }

        /// The window takes the column's width when it has one; its height
        /// is its content's.
        void FitToContent()
        {
            UpdateLayout();
            Frame.Measure(Size.Infinity);
            Width = _fitWidth ?? Math.Ceiling(Frame.DesiredSize.Width);
            Height = Math.Ceiling(Frame.DesiredSize.Height);
        }

        /// Narrows the header to fit the player's column, in order of how
        /// little each step gives away: the word "Bands" first, then that
        /// group's margins.
        void FitHeader()
        {
            if (!(_fitWidth is double fitted))
                return;
            double inside = fitted - Frame.BorderThickness.Left - Frame.BorderThickness.Right
                            - HeaderRow.Margin.Left - HeaderRow.Margin.Right;
            // Before each step, the header is measured, and the loop stops as soon as it fits. A
            // step is taken only when the header is still too wide.
            foreach (var step in new Action[] {
                () => BandsLabel.IsVisible = false,
                () => BandsGroup.Margin = new Thickness(8, 0, 8, 0),
            }) {
                HeaderRow.Measure(Size.Infinity);
                if (HeaderRow.DesiredSize.Width <= inside)
                    break;
                step();
            }
        }

        void PlaceOnScreen(Window owner)
        {
            // Restored to where it was last left. Off screens falls back to
            // the owner's centre.
            if (Eq.WindowLeft is double left && Eq.WindowTop is double top) {
                if (IsOnScreen(owner, left, top)) {
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Position = new PixelPoint((int)Math.Round(left), (int)Math.Round(top));
                    return;
                }
            }
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        /// Where it was left, with room for its title bar and a grab — not
        /// merely somewhere a pixel of it is. The union of the screens, so a
        /// window landing across two of equal height still counts.
        static bool IsOnScreen(Window owner, double left, double top)
        {
            var screens = owner.Screens.All;
            // With no screen information available, the saved position is used as it is.
            if (screens.Count == 0)
                return true;
            var area = screens.Select(screen => screen.Bounds).Aggregate((a, b) => a.Union(b));
            // The window counts as on screen if at least 120 px of it reaches right of the left
            // edge, it starts 60 px left of the right edge, and its top lies between 4 px above
            // the top and 40 px above the bottom.
            return left + 120 > area.X
                && left < area.Right - 60
                && top >= area.Y - 4
                && top < area.Bottom - 40;
        }

        void RememberPosition()
        {
            // Positions taken while maximised or minimised, or before loading, aren't saved.
            if (WindowState == WindowState.Normal && IsLoaded) {
                Eq.WindowLeft = Position.X;
                Eq.WindowTop = Position.Y;
                SaveSoon();
            }
        }

        void ShowSettings()
        { 
            // This guard stops the values written below from being read back as edits and saved
            // again.
            _updating = true;
            EnabledSwitch.IsChecked = Eq.Enabled;
            foreach (var chip in BandCountBar.Children.OfType<RadioButton>())
                chip.IsChecked = (int)chip.Tag == _bands.Count;
            PreampSlider.Value = Eq.PreampDb;
            for (int i = 0; i < _bandSliders.Count; i++)
                _bandSliders[i].Value = Eq.Gains[i];
            _updating = false;

            PresetLabel.Text = Eq.PresetName ?? "Custom";
            SliderArea.Opacity = Eq.Enabled ? 1 : 0.55;
            ShowHint();
            RedrawCurve();
        }

        void ShowHint()
        {
            // Only the streaming status carries a tooltip.
            ToolTip.SetTip(StatusText, null);
            // The action button is hidden unless the streaming status below supplies one.
            StreamingAction.IsVisible = false;
            bool editor = AudioTools.IsEditorPlaying;
            _spectrum.Paused = editor;

            if (editor) {
                StatusText.Text = "The editor is playing: this EQ only shapes the player's music";
                StatusText.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                return;
            }

            // The streaming part says what it's doing to the track playing
            // right now.
            if (_streaming is { } streaming) {
                StatusText.Text = streaming.Text;
                StatusText.SetResourceReference(TextBlock.ForegroundProperty,
                    streaming.Shaping is null ? "AccentBrush" : "MutedTextBrush");
                ToolTip.SetTip(StatusText, StatusText.Text);   // the sentence is rarely all of it
                if (streaming.Action is { } action) {
                    StreamingActionLabel.Text = action;
                    StreamingAction.IsVisible = true;
                }
                return;
            }

            StatusText.Text = "Double-click a slider to put it back to 0";
            StatusText.SetResourceReference(TextBlock.ForegroundProperty, "FaintTextBrush");
        }

        /// <summary>
        /// The event may arrive off the UI thread, so the update is posted to it.
        /// </summary>
        void OnEditorPlayingChanged(object sender, EventArgs e) =>
            Dispatcher.UIThread.Post(ShowHint);

        void ShowBandStatus(int band)
        {
            StatusText.Text = SpokenFrequency(_bands.Labels[band]) + ": " + FormatDb(Eq.Gains[band]);
            StatusText.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        }

        void ShowHeadroom()
        {
            // When a stream is shaping the sound, its headroom is shown in place of the player's
            // own.
            var applied = _streaming?.Shaping ?? _player.Equalizer;
            double headroom = applied.HeadroomDb;
            // Reductions under 0.5 dB aren't mentioned, so the line doesn't appear for a value
            // that rounds to 0.
            HeadroomText.Text = Eq.Enabled && headroom >= 0.5
                ? $"Turned down {headroom:0} dB so boosts don't distort"
                : "";
        }

        /// The filter's own response curve, to the dB, in the units the
        /// sliders are in, with 0 dB drawn at the centreline the sliders'
        /// tracks share. Sampled over the span the bands occupy, so its
        /// endpoints are the outermost sliders.
        void RedrawCurve()
        {
            var design = _player.Equalizer.Preview;
            ShowHeadroom();

            double width = _columnWidth * _bands.Count;
            double height = CurveFrame.Height - 2;
            // Gains beyond ±15 dB are clamped to the frame edges, with 4 px kept clear top and
            // bottom.
            double Y(double db) => height / 2
                - Math.Clamp(db, -CurveRangeDb, CurveRangeDb) * (height / 2 - 4) / CurveRangeDb;

            // Before layout gives the columns a width, nothing is drawn, because the point list
            // would be empty and points[0] would throw.
            if (width <= 0)
                return;

            double ratio = Math.Pow(2, _bands.SpacingOctaves);
            // While gliding, the curve blends from the design it left toward
            // the new one, column by column like the sliders.
            double t = _gliding ? (DateTime.UtcNow - _glideStart).TotalSeconds : double.MaxValue;
            var points = new List<Point>();
            // The curve is sampled every 2 px. The last sample can fall up to 2 px short of the
            // right edge.
            for (double x = 0; x <= width; x += 2) {
                // Sliders sit at their column centres.
                double frequency = _bands.Centres[0] * Math.Pow(ratio, x / _columnWidth - 0.5);
                double db = design.ResponseDb(frequency);
                if (_gliding)
                    db = (_curveFrom?.ResponseDb(frequency) ?? 0)
                         + (db - (_curveFrom?.ResponseDb(frequency) ?? 0))
                         * GlideProgress(x / _columnWidth - 0.5, t);
                points.Add(new(x, Y(db)));
            }

            double zero = Y(0);
            var line = new StreamGeometry();
            using (var context = line.Open()) {
                context.BeginFigure(points[0], false);
                for (int i = 1; i < points.Count; i++)
                    context.LineTo(points[i]);
                context.EndFigure(false);
            }

            var fill = new StreamGeometry();
            using (var context = fill.Open()) {
                context.BeginFigure(new Point(0, zero), true);
                foreach (var p in points)
                    context.LineTo(p);
                context.LineTo(new Point(points[^1].X, zero));
                context.EndFigure(true);
            }

            var zeroLine = new StreamGeometry();
            using (var context = zeroLine.Open()) {
                context.BeginFigure(new Point(0, zero), false);
                context.LineTo(new Point(width, zero));
                context.EndFigure(false);
            }

            CurveLine.Data = line;
            CurveFill.Data = fill;
            ZeroLine.Data = zeroLine;
            CurveLine.SetResourceReference(
                Shape.StrokeProperty, Eq.Enabled ? "AccentBrush" : "FaintLineBrush");
            CurveFill.IsVisible = Eq.Enabled;

        }

        // ---- the response glides when it's driven as a whole ---------------

        /// Where the whole set is settled and about to move: the slider
        /// values, the preamp and the curve it glides from.
        private (double[], double, EqualizerDesign) SnapshotForGlide()
        {
            // The values are read before FinishGlide runs, because FinishGlide snaps them to their
            // targets.
            var frozen = _bandSliders.Select(slider => slider.Value).ToArray();
            double frozenPreamp = PreampSlider.Value;
            FinishGlide();   // a glide in flight ends where it is, not where it was going
            return (frozen, frozenPreamp, _player.Equalizer.Preview);
        }

        private void StartGlide(
            double[] from, double preampFrom, EqualizerDesign curveFrom,
            bool revealColumns, double widthFrom)
        {
            _glideFrom = from;
            _glideTo = Eq.Gains.ToArray();
            _preampFrom = preampFrom;
            _preampTo = Eq.PreampDb;
            _curveFrom = curveFrom;
            _revealColumns = revealColumns;
            _widthTo = Width;
            // A missing or non-positive starting width means the width doesn't animate.
            _widthFrom = double.IsNaN(widthFrom) || widthFrom <= 0 ? _widthTo : widthFrom;

            // The columns start one after another, the whole stagger kept
            // short however many bands there are.
            _stagger = Math.Min(0.03, MostStagger / Math.Max(1, _bands.Count));
            // With reduced motion, or before the window is loaded and there are no frames to draw,
            // the set jumps straight to its end state.
            if (ReduceMotion() || !IsLoaded) {
                FinishGlide();
                return;
            }
            _glideStart = DateTime.UtcNow;
            _gliding = true;
            OnGlideFrame();
            RequestGlideFrame();
        }

        private void RequestGlideFrame()
        {
            // At most one frame request is outstanding at a time, so repeated calls don't stack
            // callbacks. The callback also stops as soon as the glide has ended.
            if (_gliding && !_glideFrameRequested) {
                _glideFrameRequested = true;
                RequestAnimationFrame(_ => {
                    _glideFrameRequested = false;
                    if (!_gliding)
                        return;
                    OnGlideFrame();
                    RequestGlideFrame();
                });
            }
        }

        /// Cubic ease-out, offset across the columns.
        private double GlideProgress(double column, double elapsed)
        {
            // A negative column (the curve's first half column, left of the first slider's centre)
            // starts with column 0, not before it. Column 5 with a stagger of 0.022 starts 0.11 s
            // in.
            double start = Math.Max(0, column) * _stagger;
            double linear = Math.Clamp((elapsed - start) / GlideSeconds, 0, 1);
            // Cubic ease-out: halfway through the time, 1 − 0.5³ = 0.875 of the distance is
            // covered.
            return 1 - Math.Pow(1 - linear, 3);
        }

        private void OnGlideFrame()
        {
            // Elapsed time is read from the wall clock rather than counted in frames, so a dropped
            // or late frame jumps ahead instead of slowing the glide. The glide ends once the last
            // column has finished: the base duration plus its start delay. With 10 bands and a
            // stagger of 0.022 s, that is 0.34 + 9 × 0.022 = 0.538 s.
            double elapsed = (DateTime.UtcNow - _glideStart).TotalSeconds;
            double total = GlideSeconds + Math.Max(0, _bands.Count - 1) * _stagger;
            if (elapsed >= total) {
                FinishGlide();
                return;
            }

            // The slider values are set programmatically, so _updating stays raised until every
            // slider and the preamp are moved. This keeps OnBandChanged from reading the glide's
            // in-between values as user edits.
            _updating = true;
            PreampSlider.Value = _preampFrom + (_preampTo - _preampFrom) * GlideProgress(0, elapsed);
            for (int i = 0; i < _bandSliders.Count && i < _glideTo.Length; i++) {
                double p = GlideProgress(i, elapsed);
                // A set that grew gets its new columns gliding up from 0, since they have no
                // earlier value.
                double from = i < _glideFrom.Length ? _glideFrom[i] : 0;
                _bandSliders[i].Value = from + (_glideTo[i] - from) * p;
                if (_revealColumns && BandPanel.Children[i] is Control column) {
                    column.Opacity = p;
                    ((TranslateTransform)column.RenderTransform).Y = (1 - p) * 10;
                }
            }
            _updating = false;

            // The window width is eased over the whole glide rather than per column, and only when
            // it actually changes by more than half a pixel.
            if (Math.Abs(_widthTo - _widthFrom) > 0.5) {
                double w = 1 - Math.Pow(1 - Math.Clamp(elapsed / total, 0, 1), 3);
                Width = _widthFrom + (_widthTo - _widthFrom) * w;
            }
            RedrawCurve();
        }
    }
}
