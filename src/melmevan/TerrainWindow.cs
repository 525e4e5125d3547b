/*
 * Builds a WPF dialog that gathers terrain and building inputs from Rhino layers and hands them to
 * a Terrain processor. Each input section holds at most one row, with a layer dropdown and length,
 * width and thickness boxes. ValidateInputs runs after every edit and enables Start only when the
 * scale, the tolerance, a row and, for buildings, a mode are all valid. Start_Click gathers the
 * geometry and runs the processor on a worker thread while a timer eases the progress bar toward
 * reported values. On success the window closes without the quit prompt.
 */
using Grasshopper;
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace melmevan
{
    public partial class TerrainWindow : Window
    {
        /// <summary>
        /// Highest percentage reported by the processor so far; the timer moves the bar toward it
        /// but never past the cap.
        /// </summary>
        private double _progressFloor = 0;
        /// <summary>
        /// Exists only while a run is in progress; it is created in Start_Click and stopped there
        /// or when the user confirms quitting.
        /// </summary>
        private DispatcherTimer _progressTimer;
        /// <summary>
        /// Replaced on each run; the Closing handler cancels it so that a running processor can
        /// stop.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Set only after a successful run, so that the Close call in Start_Click skips the Yes/No
        /// prompt.
        /// </summary>
        private bool _closeWithoutConfirm = false;
        /// <summary>
        /// Takes a snapshot of the full paths of the active document's non-deleted layers, for
        /// example "Parent::Child". Layers added later do not appear in rows that already exist.
        /// </summary>
        List<string> GetRhinoLayers()
        {
            var layers = new List<string>();

            foreach (var layer in Rhino.RhinoDoc.ActiveDoc.Layers)
            {
                if (!layer.IsDeleted)
                {
                    layers.Add(layer.FullPath);
                }
            }

            return layers;
        }
        RowItem NewRow()
        {
            return new RowItem
            {
                Layers = GetRhinoLayers()
            };
        }

        /// <summary>
        /// Backing data for the terrain section. The "+" button is shown only while the list is
        /// empty, so it holds at most one row.
        /// </summary>
        List<RowItem> TerrainList = new List<RowItem>();
        List<RowItem> BuildingsList = new List<RowItem>();
        /// <summary>
        /// Empty until a mode button is clicked; it is then "assembly" or "stacking" and is passed
        /// unchanged to processor.Run.
        /// </summary>
        string _selectedMode = "";
        Terrain _processor = new Terrain();
        /// <summary>
        /// InitializeComponent must run first, because the rebuild methods and ValidateInputs use
        /// the named XAML elements.
        /// </summary>
        public TerrainWindow()
        {
            InitializeComponent();
            RebuildTerrainContainer();
            RebuildBuildingsContainer();
            ValidateInputs();
            // An ordinary close asks for confirmation; choosing No cancels the close, while Yes
            // cancels any running job, stops the progress timer and clears the preview.
            this.Closing += (s, e) =>
            {
                if (_closeWithoutConfirm)
                {
                    Terrain.ClearPreview();
                    return;
                }

                var result = MessageBox.Show(
                    "Are you sure you want to quit?",
                    "LaserFish",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question
                );

                if (result == MessageBoxResult.No)
                {
                    e.Cancel = true;
                }
                else
                {
                    _cts?.Cancel();
                    _progressTimer?.Stop();
                    Terrain.ClearPreview();
                }
            };
        }

        /// <summary>
        /// Rebuilds the terrain controls from TerrainList: one row with a "-" button per item, or a
        /// lone "+" button when the list is empty.
        /// </summary>
        void RebuildTerrainContainer()
        {
            TerrainContainer.Children.Clear();
            for (int i = 0; i < TerrainList.Count; i++)
            {
                // Gives each click handler its own copy of the loop index; the whole container is
                // rebuilt after each removal, so the index always matches the list.
                int idx = i;
                var row = BuildInputRow(TerrainList[i]);

                // add "-"
                var removeBtn = new Button
                {
                    Content = "-",
                    Style = (Style)FindResource("PlusMinusBtn"),
                    Margin = new Thickness(0, 0, 5, 0)
                };

                // click "-"
                removeBtn.Click += (s, e) =>
                {
                    // Removing the row brings the "+" button back on the rebuild that follows.
                    TerrainList.RemoveAt(idx);
                    RebuildTerrainContainer();
                    ValidateInputs();
                };

                // insert into layout
                row.Children.Insert(0, removeBtn);

                TerrainContainer.Children.Add(row);
            }

            // show "+"
            if (TerrainList.Count < 1)
            {
                // With no row present, this button adds a fresh row with an up-to-date layer list.
                var plusBtn = new Button
                {
                    Content = "+",
                    Style = (Style)FindResource("PlusMinusBtn"),
                    Margin = new Thickness(0, 3, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left
                };

                plusBtn.Click += (s, e) =>
                {
                    TerrainList.Add(NewRow());
                    RebuildTerrainContainer();
                    ValidateInputs();
                };

                TerrainContainer.Children.Add(plusBtn);
            }
            // Keeps the Start button in step with the row count, including during the
            // constructor's first build.
            ValidateInputs();
        }

        /// <summary>
        /// Does the same for the buildings section as RebuildTerrainContainer, backed by
        /// BuildingsList.
        /// </summary>
        void RebuildBuildingsContainer()
        {
            BuildingsContainer.Children.Clear();
            for (int i = 0; i < BuildingsList.Count; i++)
            {
                int idx = i;
                var row = BuildInputRow(BuildingsList[i]);

                // add "-"
                var removeBtn = new Button
                {
                    Content = "-",
                    Style = (Style)FindResource("PlusMinusBtn"),
                    Margin = new Thickness(0, 0, 5, 0)
                };

                // click "-"
                removeBtn.Click += (s, e) =>
                {
                    BuildingsList.RemoveAt(idx);
                    RebuildBuildingsContainer();
                    ValidateInputs();
                };

                // insert into layout
                row.Children.Insert(0, removeBtn);

                BuildingsContainer.Children.Add(row);
            }

            // show "+"
            if (BuildingsList.Count < 1)
            {
                var plusBtn = new Button
                {
                    Content = "+",
                    Style = (Style)FindResource("PlusMinusBtn"),
                    Margin = new Thickness(0, 3, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left
                };

                plusBtn.Click += (s, e) =>
                {
                    BuildingsList.Add(NewRow());
                    RebuildBuildingsContainer();
                    ValidateInputs();
                };

                BuildingsContainer.Children.Add(plusBtn);
            }
            ValidateInputs();
        }

        /// <summary>
        /// Lays out one horizontal row: a layer dropdown followed by L, W and T boxes separated by
        /// "mm x" labels. Edits are written straight back into the RowItem.
        /// </summary>
        StackPanel BuildInputRow(RowItem item)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 3, 0, 0)
            };

            // Layer Dropdownlist
            var combo = new ComboBox
            {
                Width = 150,
                Margin = new Thickness(0, 0, 10, 0),
                ItemsSource = item.Layers
            };
            // Restores the previous choice when a row is rebuilt; the string matches an entry in
            // the same Layers list.
            if (item.SelectedLayer != null)
            {
                combo.SelectedItem = item.SelectedLayer;
            }
            // Stores the chosen full path, or null if the selection is cleared, then re-validates.
            combo.SelectionChanged += (s, e) =>
            {
                item.SelectedLayer = combo.SelectedItem as string;
                ValidateInputs();
            };
            row.Children.Add(combo);

            // L x W x T input
            row.Children.Add(BuildSizeBox(item, "L", "length"));
            row.Children.Add(BuildMmText("mm x"));
            row.Children.Add(BuildSizeBox(item, "W", "width"));
            row.Children.Add(BuildMmText("mm x"));
            row.Children.Add(BuildSizeBox(item, "T", "thickness"));
            row.Children.Add(BuildMmText("mm"));

            return row;
        }

        /// <summary>
        /// Creates a size box that starts with its placeholder in grey. The placeholder is also
        /// stored in Tag, so LostFocus can put it back.
        /// </summary>
        TextBox BuildSizeBox(RowItem item, string field, string placeholder)
        {
            var tb = new TextBox
            {
                Width = 55,
                Style = (Style)FindResource("InputBox"),
                Margin = new Thickness(0, 0, 3, 0),
                Tag = placeholder,
                Text = placeholder,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x88, 0x88, 0x88))
            };

            tb.GotFocus += SizeBox_GotFocus;
            tb.LostFocus += SizeBox_LostFocus;
            // Every text change, including clearing or restoring the placeholder, is copied into
            // the RowItem. If "length" is restored after an empty edit, it becomes item.L, fails
            // to parse and keeps Start disabled.
            tb.TextChanged += (s, e) =>
            {
                if (field == "L")
                {
                    item.L = tb.Text;
                }
                else if (field == "W")
                {
                    item.W = tb.Text;
                }
                else
                {
                    item.T = tb.Text;
                }
                ValidateInputs();
            };
            return tb;
        }

        TextBlock BuildMmText(string text)
        {
            return new TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 3, 0),
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xAA, 0xAA, 0xAA))
            };
        }

        // mode
        private void AssemblyBtn_Click(object sender, RoutedEventArgs e)
        {
            // Assembly mode shows itself as "folding selected" and highlights its own button in
            // dark grey while resetting the stacking button.
            _selectedMode = "assembly";

            AssemblyBtn.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x33, 0x33, 0x33));
            AssemblyBtn.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Colors.White);

            StackingBtn.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xE0, 0xE0, 0xE0));
            StackingBtn.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x1A, 0x1A, 0x1A));

            ModeText.Text = "folding selected";
            
            ValidateInputs();
        }

        private void StackingBtn_Click(object sender, RoutedEventArgs e)
        {
            // This mirrors AssemblyBtn_Click, with the colours swapped.
            _selectedMode = "stacking";

            StackingBtn.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x33, 0x33, 0x33));
            StackingBtn.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Colors.White);
            
            AssemblyBtn.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xE0, 0xE0, 0xE0));
            AssemblyBtn.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x1A, 0x1A, 0x1A));

            ModeText.Text = "stacking selected";
            
            ValidateInputs();
        }

        // input fields
        private void ScaleInput_GotFocus(object sender, RoutedEventArgs e)
        {
            // "1/100" is both the placeholder and a valid default; if the user never edits the
            // field, it is parsed as a scale of 0.01.
            if (ScaleInput.Text == "1/100")
            {
                ScaleInput.Text = "";
                ScaleInput.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Colors.Black);
            }
        }

        private void ScaleInput_LostFocus(object sender, RoutedEventArgs e)
        {
            // An empty or whitespace-only field goes back to the grey default, so the scale is
            // never left blank.
            if (string.IsNullOrWhiteSpace(ScaleInput.Text))
            {
                ScaleInput.Text = "1/100";
                ScaleInput.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x88, 0x88, 0x88));
            }
            ValidateInputs();
        }


        private void LaserTolerance_GotFocus(object sender, RoutedEventArgs e)
        {
            // "0.1" is both the placeholder and the default tolerance; it parses and so counts as
            // valid input.
            if (LaserToleranceInput.Text == "0.1")
            {
                LaserToleranceInput.Text = "";
                LaserToleranceInput.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Colors.Black);
            }
        }

        private void LaserTolerance_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(LaserToleranceInput.Text))
            {
                LaserToleranceInput.Text = "0.1";
                LaserToleranceInput.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x88, 0x88, 0x88));
            }
            ValidateInputs();
        }

        private void SizeBox_GotFocus(object sender, RoutedEventArgs e)
        {
            var tb = sender as TextBox;
            // The box is cleared only when it shows one of the three placeholder words; a real
            // value stays so it can be edited.
            if (tb != null && (tb.Text == "length" || tb.Text == "width" || tb.Text == "thickness"))
            {
                tb.Text = "";
                tb.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Colors.Black);
            }
        }

        private void SizeBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var tb = sender as TextBox;
            // The placeholder comes back only when the box is left empty; a non-numeric value
            // stays and keeps Start disabled through IsValidSize.
            if (tb != null && string.IsNullOrWhiteSpace(tb.Text))
            {
                tb.Text = tb.Tag?.ToString();
                tb.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x88, 0x88, 0x88));
            }
        }

        /// <summary>
        /// Runs every check in order and disables Start at the first failure. The optional
        /// parameters let it also serve as a TextChanged handler.
        /// </summary>
        void ValidateInputs(object sender = null, TextChangedEventArgs e = null)
        {
            // The StartBtn check makes calls that come before the named XAML elements exist return
            // without doing anything.
            if (StartBtn == null)
            {
                return;
            }

            // The scale may be a plain number or "a/b". "1/100" splits into ["1","100"] and
            // passes; "1/" gives an empty part and "1/2/3" gives three parts, and both fail.
            string[] scaleParts = ScaleInput?.Text.Trim().Split('/');
            if (string.IsNullOrEmpty(ScaleInput?.Text.Trim()) || scaleParts.Length > 2 || !Array.TrueForAll(scaleParts, p => double.TryParse(p, out _)))
            {
                Disable();
                return;
            }

            var tol = LaserToleranceInput?.Text.Trim();
            if (string.IsNullOrEmpty(tol) || !double.TryParse(tol, out double _))
            {
                Disable();
                return;
            }

            // At least one section needs a row; terrain alone, buildings alone or both are
            // allowed.
            if (TerrainList.Count == 0 &&
                BuildingsList.Count == 0)
            {
                Disable();
                return;
            }
            // A mode is required only when a buildings row exists.
            if (BuildingsList.Count > 0 && string.IsNullOrEmpty(_selectedMode))
            {
                Disable();
                return;
            }

            // Each row must have a chosen layer and three positive sizes.
            foreach (var r in TerrainList)
            {
                if (string.IsNullOrEmpty(r.SelectedLayer) || !IsValidSize(r))
                {
                    Disable();
                    return;
                }
            }

            foreach (var r in BuildingsList)
            {
                if (string.IsNullOrEmpty(r.SelectedLayer) || !IsValidSize(r))
                {
                    Disable();
                    return;
                }
            }

            StartBtn.IsEnabled = true;
            StartBtn.Opacity = 1.0;
        }

        void Disable()
        {
            StartBtn.IsEnabled = false;
            StartBtn.Opacity = 0.4;
        }

        /// <summary>
        /// Parsing uses the current culture; zero, negative or non-numeric sizes such as the
        /// placeholder words all fail.
        /// </summary>
        bool IsValidSize(RowItem item)
        {
            return double.TryParse(item.L, out double l) && l > 0 &&
                   double.TryParse(item.W, out double w) && w > 0 &&
                   double.TryParse(item.T, out double t) && t > 0;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute opens the link with the system's default handler instead of trying
            // to start it as an executable.
            Process.Start(new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = e.Uri.AbsoluteUri
            });
            e.Handled = true;
        }

        /// <summary>
        /// Reads the inputs on the UI thread and runs the processor in the background. It then
        /// chooses one of three endings: a payment notice, staying open after an error, or closing
        /// on success.
        /// </summary>
        async void Start_Click(object sender, RoutedEventArgs e)
        {
            LoadingOverlay.Visibility = Visibility.Visible;

            StartBtn.IsEnabled = false;
            StartBtn.Opacity = 0.4;

            // 获取参数
            string scaleText = ScaleInput.Text.Trim();
            // 0.01 is the fallback if an "a/b" scale fails to parse; for "1/100", n = 1 and d =
            // 100, which also gives 0.01.
            double scale = 0.01;
            if (scaleText.Contains("/"))
            {
                string[] parts = scaleText.Split('/');
                if (parts.Length == 2 &&
                    double.TryParse(parts[0], out double n) &&
                    double.TryParse(parts[1], out double d))
                {
                    scale = n / d;
                }
            }
            else
            {
                // Without a slash, the text is parsed directly; if that fails, TryParse sets scale
                // to 0.
                double.TryParse(scaleText, out scale);
            }

            string toleranceText = LaserToleranceInput.Text.Trim();
            double laserTolerance;
            // The invariant culture is tried first so that "0.1" parses on any system; the current
            // culture is the fallback for input such as "0,1".
            if (!double.TryParse(toleranceText, NumberStyles.Float, CultureInfo.InvariantCulture, out laserTolerance))
                double.TryParse(toleranceText, out laserTolerance);

            // gh_brep
            DataTree<Brep> terrainTree = TerrainList.Count > 0
                ? GetBrepsFromLayer(TerrainList[0].SelectedLayer)
                : new DataTree<Brep>();

            // All terrain breps are flattened onto the single path {0}, while the buildings tree
            // keeps one path per brep.
            var terrainTree_all = new DataTree<Brep>();
            foreach (var brep in terrainTree.AllData())
            {
                terrainTree_all.Add(brep, new Grasshopper.Kernel.Data.GH_Path(0));
            }

            // Only the first row is read; the UI allows at most one row per section.
            DataTree<Brep> buildingsTree = BuildingsList.Count > 0
                ? GetBrepsFromLayer(BuildingsList[0].SelectedLayer)
                : new DataTree<Brep>();
                
            // terrain size
            double tl = 0, tw = 0, tt = 0;
            if (TerrainList.Count > 0)
            {
                ParseSize(TerrainList[0], out tl, out tw, out tt);
            }
            
            // building size
            double bl = 0, bw = 0, bt = 0;
            if (BuildingsList.Count > 0)
            {
                ParseSize(BuildingsList[0], out bl, out bw, out bt);
            }
            
            // A section counts as present only if it has a row and its layer produced at least one
            // brep.
            bool hasTerrain = TerrainList.Count > 0 && terrainTree_all.DataCount > 0;
            bool hasBuildings = BuildingsList.Count > 0 && buildingsTree.DataCount > 0;
            

            // The processor and token source are copied into locals so that the background lambda
            // and the finally block use this run's objects.
            var processor = _processor;
            _cts = new CancellationTokenSource();
            var cts = _cts;

            _progressFloor = 0;
            _progressTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            // On each 100 ms tick the bar moves toward _progressFloor. If the floor is 50 and the
            // bar is at 10, the difference is 40, so the step is min(40*0.15+0.3, 40) = 6.3 and
            // the bar reaches 16.3. When the difference is 0.5 or less, the bar creeps by 0.1
            // instead.
            _progressTimer.Tick += (s, args) =>
            {
                // The cap leaves room for the end: 95 while payment is required, otherwise 97.
                // Only a successful finish sets 100.
                double cap = (_processor != null && _processor.PaymentRequired) ? 95 : 97;
                double current = ProgressBar.Value;

                // 已到上限就不再推进
                if (current >= cap)
                {
                    return;
                }

                double target = _progressFloor;
                double diff = target - current;
                double step;

                if (diff > 0.5)
                {
                    step = Math.Min(diff * 0.15 + 0.3, diff);
                }
                else
                {
                    step = 0.1;
                }

                // Because of the creep step, the bar keeps moving between reports, but it never
                // passes the cap.
                var newValue = Math.Min(current + step, cap);
                ProgressBar.Value = newValue;
                ProgressText.Text = $"{(int)newValue}%";
            };
            _progressTimer.Start();

            // Progress<int> is created on the UI thread, so its callback runs there. Math.Max
            // means a late, lower report cannot pull the target back.
            var progress = new Progress<int>(percent =>
            {
                Dispatcher.Invoke(() =>
                {
                    _progressFloor = Math.Max(_progressFloor, percent);
                });
            });
            
            // Checkbox state is read here because WPF controls cannot be accessed from the worker
            // thread.
            bool engraveBuilding = EngraveBuilding.IsChecked ?? false;
            bool engraveTerrain = EngraveTerrain.IsChecked ?? false;

            bool failed = false;
            try
            {
                // The token goes both to Task.Run, so a run cancelled before it starts ends with
                // TaskCanceledException, and to the processor itself for cooperative cancellation.
                await Task.Run(() =>
                {
                    processor.Run(
                        terrainTree_all, buildingsTree,
                        scale, laserTolerance,
                        tl, tw, tt,
                        bl, bw, bt,
                        hasTerrain, hasBuildings,
                        _selectedMode,
                        engraveBuilding, engraveTerrain,
                        progress,
                        cts.Token
                    );
                }, cts.Token);
                RhinoApp.WriteLine("Terrain Done");
            }
            catch (TaskCanceledException)
            {
                // quit
            }
            catch (OperationCanceledException)
            {
                // quit
            }
            catch (Exception ex)
            {
                // Only unexpected exceptions count as failures; cancellation leaves failed false.
                failed = true;
                RhinoApp.WriteLine("Error: " + ex.Message);
                RhinoApp.WriteLine("StackTrace: " + ex.StackTrace);
            }
            finally
            {

                // The timer is stopped on every outcome so that it no longer writes to the bar.
                _progressTimer?.Stop();
                _progressTimer = null;

                // When payment is required, the overlay stays up with the payment notice, and
                // Start is enabled again for another run.
                if (processor.PaymentRequired)
                {
                    // finish(payment required) -> stop
                    ProgressBar.Visibility = Visibility.Visible;
                    ProgressText.Visibility = Visibility.Visible;
                    PaymentText.Visibility = Visibility.Visible;
                    LoadingOverlay.Visibility = Visibility.Visible;
                    StartBtn.IsEnabled = true;
                    StartBtn.Opacity = 1.0;
                }
                else if (failed)
                {
                    // error -> stay open, the error is on Rhino's command line
                    LoadingOverlay.Visibility = Visibility.Collapsed;
                    // After an error the overlay is hidden, the window stays open and Start can be
                    // clicked again.
                    StartBtn.IsEnabled = true;
                    StartBtn.Opacity = 1.0;
                }
                else
                {
                    // close window, don't ask twice
                    ProgressBar.Visibility = Visibility.Visible;
                    ProgressText.Visibility = Visibility.Visible;
                    // A cancelled run also ends up in this branch, because it leaves failed false
                    // and does not require payment.
                    ProgressBar.Value = 100;
                    ProgressText.Text = "100%";
                    PaymentText.Visibility = Visibility.Collapsed;
                    LoadingOverlay.Visibility = Visibility.Collapsed;

                    StartBtn.IsEnabled = true;
                    StartBtn.Opacity = 1.0;
                    // This flag must be set before Close so that the Closing handler skips its
                    // prompt.
                    _closeWithoutConfirm = true;
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Unparsable fields come out as 0; callers pass only rows that have passed IsValidSize.
        /// </summary>
        void ParseSize(RowItem item, out double l, out double w, out double t)
        {
            double.TryParse(item.L, out l);
            double.TryParse(item.W, out w);
            double.TryParse(item.T, out t);
        }
        
        /// <summary>
        /// Returns an empty tree when no name is given or the layer cannot be found. Otherwise it
        /// holds every convertible object on the layer and its sublayers, one brep per path {0},
        /// {1}, and so on.
        /// </summary>
        DataTree<Brep> GetBrepsFromLayer(string layerName)
        {
            var tree = new DataTree<Brep>();

            if (string.IsNullOrEmpty(layerName))
            {
                return tree;
            }

            var doc = RhinoDoc.ActiveDoc;

            // A lookup by full path is tried first, then a lookup by plain layer name.
            int index = doc.Layers.FindByFullPath(layerName, RhinoMath.UnsetIntIndex);

            Layer layer = index == RhinoMath.UnsetIntIndex
                ? doc.Layers.FindName(layerName)
                : doc.Layers[index];

            if (layer == null)
            {
                return tree;
            }

            // The counter is passed by reference so that numbering continues across sublayers and
            // no two breps share a path.
            int globalIdx = 0;
            CollectBrepsFromLayerRecursive(doc, layer, tree, ref globalIdx);

            return tree;
        }

        private void CollectBrepsFromLayerRecursive(
            RhinoDoc doc,
            Layer layer,
            DataTree<Brep> result,
            ref int idx)
        {
            // Only objects directly on this layer are returned here; objects on child layers are
            // picked up by the recursion below.
            var objs = doc.Objects.FindByLayer(layer);
            if (objs != null)
            {
                foreach (var obj in objs)
                {
                    Brep brep = null;
                    var geom = obj.Geometry;

                    // Conversion is tried in this order: Brep as is, Extrusion, Surface, then
                    // Mesh. Other geometry, such as curves or points, is skipped.
                    var tempBrep = geom as Brep;
                    if (tempBrep != null)
                    {
                        brep = tempBrep;
                    }
                    else
                    {
                        var extrusion = geom as Extrusion;
                        if (extrusion != null)
                        {
                            brep = extrusion.ToBrep();
                        }
                        else
                        {
                            var surface = geom as Surface;
                            if (surface != null)
                            {
                                brep = surface.ToBrep();
                            }
                            else
                            {
                                var mesh = geom as Mesh;
                                if (mesh != null)
                                {
                                    // The true argument keeps trimmed triangles. A null result is
                                    // skipped by the check below and does not use up an index.
                                    brep = Brep.CreateFromMesh(mesh, true);
                                }
                            }
                        }
                    }

                    // The index advances only when a brep is added, so paths stay contiguous from
                    // {0}.
                    if (brep != null)
                    {
                        result.Add(brep, new GH_Path(idx));
                        idx = idx + 1;
                    }
                }
            }

            // Sublayers are visited depth-first after the parent's own objects; a null child list
            // is treated as empty.
            var childLayers = layer.GetChildren() ?? new Layer[0];
            foreach (var child in childLayers)
            {
                CollectBrepsFromLayerRecursive(doc, child, result, ref idx);
            }
        }
    }

    /// <summary>
    /// State behind one input row. The size fields hold raw text, including any placeholder words,
    /// and are parsed only during validation and in Start_Click.
    /// </summary>
    public class RowItem
    {
        /// <summary>
        /// A fixed snapshot taken when the row was created by NewRow; it is the dropdown's items
        /// source.
        /// </summary>
        public List<string> Layers { get; set; }
        public string SelectedLayer { get; set; }
        public string L { get; set; }
        public string W { get; set; }
        public string T { get; set; }
    }
}
