/*
 * Drives a Rhino dialog that collects up to five wall layers, three slab layers, one roof layer
 * and one window layer, each with a length, width and thickness in mm, plus scale, curve distance
 * and laser tolerance. Each change to the form rebuilds the affected row panel and re-runs
 * ValidateInputs, which enables the start button only when every field parses. Start_Click gathers
 * Breps from each chosen layer tree, parses every value and runs WallAndSlab.Run on a worker task.
 * A DispatcherTimer animates the progress bar toward the highest percent Run has reported, and the
 * finally block decides whether the window stays open or closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Navigation;
using Newtonsoft.Json;
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Grasshopper;

namespace melmevan
{
    public partial class WallAndSlabWindow : Window
    {
        /// <summary>
        /// Highest percent reported by the worker so far; the progress timer eases the bar toward
        /// this value and it only ever rises during a run.
        /// </summary>
        private double _progressFloor;
        /// <summary>
        /// Created per run in Start_Click and nulled in its finally block, so the Closing handler
        /// can stop it only while a run is active.
        /// </summary>
        private DispatcherTimer _progressTimer;
        /// <summary>
        /// Token source for the current run; cancelling it from the Closing handler ends the
        /// awaited task through the catch blocks in Start_Click.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Set only after a successful run so the Close() that follows skips the quit confirmation.
        /// </summary>
        private bool _closeWithoutConfirm;
        /// <summary>
        /// Set just before the automatic close so the worker's UI callback stops touching controls
        /// of a window that is shutting down.
        /// </summary>
        private bool _isClosing;

        /// <summary>
        /// Builds the full-path names of every layer that is not deleted, in table order;
        /// GetBrepsFromLayer later resolves these same full paths.
        /// </summary>
        private List<string> GetRhinoLayers()
        {
            List<string> layers = new List<string>();
            foreach (Rhino.DocObjects.Layer layer in RhinoDoc.ActiveDoc.Layers)
            {
                if (!layer.IsDeleted)
                {
                    layers.Add(layer.FullPath);
                }
            }
            return layers;
        }

        /// <summary>
        /// Each new row holds a snapshot of the layer list taken when the row is added, so layers
        /// created later appear only in rows added afterwards.
        /// </summary>
        private RowItem NewRow()
        {
            return new RowItem { Layers = GetRhinoLayers() };
        }

        /// <summary>
        /// Row state for each category; these lists, not the controls, are the source of truth, and
        /// the containers are rebuilt from them after every add or remove.
        /// </summary>
        private List<RowItem> WallList = new List<RowItem>();
        private List<RowItem> SlabList = new List<RowItem>();
        private List<RowItem> RoofList = new List<RowItem>();
        private List<RowItem> WindowList = new List<RowItem>();

        /// <summary>
        /// One processor shared by every run of this window; its PaymentRequired flag is read both
        /// by the progress timer and after the run ends.
        /// </summary>
        private WallAndSlab _processor = new WallAndSlab();

        /// <summary>
        /// Builds all four containers empty, each showing only its plus button, and validation
        /// leaves the start button disabled until at least one row is filled.
        /// </summary>
        public WallAndSlabWindow()
        {
            InitializeComponent();
            RebuildWallContainer();
            RebuildSlabContainer();
            RebuildRoofContainer();
            RebuildWindowContainer();
            ValidateInputs();

            // Asks for confirmation unless a successful run already requested the close; when the
            // user agrees, the running task is cancelled, the timer stopped and the preview
            // cleared.
            Closing += (s, e) =>
            {
                if (_closeWithoutConfirm)
                {
                    WallAndSlab.ClearPreview();
                    return;
                }

                var r = MessageBox.Show("Are you sure you want to quit?", "LaserFish", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (r == MessageBoxResult.No)
                {
                    e.Cancel = true;
                    return;
                }
                _cts?.Cancel();
                _progressTimer?.Stop();
                WallAndSlab.ClearPreview();
            };
        }

        /// <summary>
        /// Clears and recreates every wall row from WallList, so removing a row reindexes the
        /// remaining ones on the next rebuild.
        /// </summary>
        private void RebuildWallContainer()
        {
            WallContainer.Children.Clear();

            for (int i = 0; i < WallList.Count; i++)
            {
                // Copies the loop index so each minus button removes its own row; capturing i
                // directly would give every handler the final loop value.
                int idx = i;
                var rowPanel = BuildInputRow(WallList[i]);
                var minusBtn = new Button
                {
                    Content = "-",
                    Style = (Style)FindResource("PlusMinusBtn"),
                    Margin = new Thickness(0, 0, 5, 0)
                };
                minusBtn.Click += (s, e) =>
                {
                    WallList.RemoveAt(idx);
                    RebuildWallContainer();
                    ValidateInputs();
                };
                rowPanel.Children.Insert(0, minusBtn);
                WallContainer.Children.Add(rowPanel);
            }

            // At most five wall rows, matching the five wall slots that Start_Click passes to Run;
            // extra rows would be ignored there.
            if (WallList.Count < 5)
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
                    WallList.Add(NewRow());
                    RebuildWallContainer();
                    ValidateInputs();
                };
                WallContainer.Children.Add(plusBtn);
            }

            ValidateInputs();
        }

        /// <summary>
        /// Same rebuild pattern as the wall container, for slab rows.
        /// </summary>
        private void RebuildSlabContainer()
        {
            SlabContainer.Children.Clear();

            for (int i = 0; i < SlabList.Count; i++)
            {
                int idx = i;
                var rowPanel = BuildInputRow(SlabList[i]);
                var minusBtn = new Button
                {
                    Content = "-",
                    Style = (Style)FindResource("PlusMinusBtn"),
                    Margin = new Thickness(0, 0, 5, 0)
                };
                minusBtn.Click += (s, e) =>
                {
                    SlabList.RemoveAt(idx);
                    RebuildSlabContainer();
                    ValidateInputs();
                };
                rowPanel.Children.Insert(0, minusBtn);
                SlabContainer.Children.Add(rowPanel);
            }

            // Three slab rows at most, one for each slab slot in Start_Click.
            if (SlabList.Count < 3)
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
                    SlabList.Add(NewRow());
                    RebuildSlabContainer();
                    ValidateInputs();
                };
                SlabContainer.Children.Add(plusBtn);
            }

            ValidateInputs();
        }

        /// <summary>
        /// Same rebuild pattern, for the single roof row.
        /// </summary>
        private void RebuildRoofContainer()
        {
            RoofContainer.Children.Clear();

            for (int i = 0; i < RoofList.Count; i++)
            {
                int idx = i;
                var rowPanel = BuildInputRow(RoofList[i]);
                var minusBtn = new Button
                {
                    Content = "-",
                    Style = (Style)FindResource("PlusMinusBtn"),
                    Margin = new Thickness(0, 0, 5, 0)
                };
                minusBtn.Click += (s, e) =>
                {
                    RoofList.RemoveAt(idx);
                    RebuildRoofContainer();
                    ValidateInputs();
                };
                rowPanel.Children.Insert(0, minusBtn);
                RoofContainer.Children.Add(rowPanel);
            }

            // Only one roof row is allowed, so the plus button disappears once it exists and
            // returns after it is removed.
            if (RoofList.Count < 1)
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
                    RoofList.Add(NewRow());
                    RebuildRoofContainer();
                    ValidateInputs();
                };
                RoofContainer.Children.Add(plusBtn);
            }

            ValidateInputs();
        }

        /// <summary>
        /// Same rebuild pattern, for the single window row.
        /// </summary>
        private void RebuildWindowContainer()
        {
            WindowContainer.Children.Clear();

            for (int i = 0; i < WindowList.Count; i++)
            {
                int idx = i;
                var rowPanel = BuildInputRow(WindowList[i]);
                var minusBtn = new Button
                {
                    Content = "-",
                    Style = (Style)FindResource("PlusMinusBtn"),
                    Margin = new Thickness(0, 0, 5, 0)
                };
                minusBtn.Click += (s, e) =>
                {
                    WindowList.RemoveAt(idx);
                    RebuildWindowContainer();
                    ValidateInputs();
                };
                rowPanel.Children.Insert(0, minusBtn);
                WindowContainer.Children.Add(rowPanel);
            }

            // One window row at most; Start_Click reads only WindowList[0].
            if (WindowList.Count < 1)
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
                    WindowList.Add(NewRow());
                    RebuildWindowContainer();
                    ValidateInputs();
                };
                WindowContainer.Children.Add(plusBtn);
            }

            ValidateInputs();
        }

        /// <summary>
        /// Builds one row of a layer picker and three size boxes; all edits write straight back
        /// into the RowItem, which is why rebuilding keeps what the user typed.
        /// </summary>
        private StackPanel BuildInputRow(RowItem item)
        {
            var sp = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 3, 0, 0)
            };

            var combo = new ComboBox
            {
                Width = 150,
                Margin = new Thickness(0, 0, 10, 0),
                ItemsSource = item.Layers
            };

            // Restores the previous choice when the container is rebuilt; a null selection leaves
            // the combo empty and keeps validation failing for this row.
            if (item.SelectedLayer != null)
            {
                combo.SelectedItem = item.SelectedLayer;
            }

            combo.SelectionChanged += (s, e) =>
            {
                item.SelectedLayer = combo.SelectedItem as string;
                ValidateInputs();
            };
            sp.Children.Add(combo);

            sp.Children.Add(BuildSizeBox(item, "L", "length"));
            sp.Children.Add(BuildMmText("mm x"));
            sp.Children.Add(BuildSizeBox(item, "W", "width"));
            sp.Children.Add(BuildMmText("mm x"));
            sp.Children.Add(BuildSizeBox(item, "T", "thickness"));
            sp.Children.Add(BuildMmText("mm"));
            return sp;
        }

        private TextBox BuildSizeBox(RowItem item, string field, string placeholder)
        {
            // Picks the stored string for the field letter; any letter other than L or W falls
            // through to the thickness value.
            string stored = field == "L" ? item.L : field == "W" ? item.W : item.T;
            // A stored value equal to the placeholder word counts as empty, so a box left showing
            // "length" is rebuilt as a dimmed placeholder, not as user text.
            bool hasValue = !string.IsNullOrEmpty(stored) && stored != placeholder;
            var tb = new TextBox
            {
                Width = 55,
                Style = (Style)FindResource("InputBox"),
                Margin = new Thickness(0, 0, 3, 0),
                Tag = placeholder,
                Text = hasValue ? stored : placeholder,
                Foreground = hasValue ? new SolidColorBrush(Colors.Black) : new SolidColorBrush(Color.FromRgb(136, 136, 136))
            };
            tb.GotFocus += SizeBox_GotFocus;
            tb.LostFocus += SizeBox_LostFocus;
            // Writes every text change back, placeholder words included; IsValidSize then rejects
            // "length" and similar because they do not parse as numbers.
            tb.TextChanged += (s, e) =>
            {
                if (field == "L") item.L = tb.Text;
                else if (field == "W") item.W = tb.Text;
                else item.T = tb.Text;
                ValidateInputs();
            };
            return tb;
        }

        private TextBlock BuildMmText(string text)
        {
            return new TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 3, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(170, 170, 170))
            };
        }

        /// <summary>
        /// The scale box treats "1/100" as its placeholder: focusing clears it only when the text
        /// still equals that default.
        /// </summary>
        private void ScaleInput_GotFocus(object sender, RoutedEventArgs e)
        {
            if (ScaleInput.Text == "1/100")
            {
                ScaleInput.Text = "";
                ScaleInput.Foreground = new SolidColorBrush(Colors.Black);
            }
        }

        /// <summary>
        /// Restores the dimmed default when left blank; the restored "1/100" still passes
        /// validation, so the default is a usable value.
        /// </summary>
        private void ScaleInput_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(ScaleInput.Text))
            {
                ScaleInput.Text = "1/100";
                ScaleInput.Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 136));
            }
            ValidateInputs();
        }

        /// <summary>
        /// Same placeholder behaviour for the curve distance box, with "10" as the default text.
        /// </summary>
        private void CurveDistance_GotFocus(object sender, RoutedEventArgs e)
        {
            if (CurveDistanceInput.Text == "10")
            {
                CurveDistanceInput.Text = "";
                CurveDistanceInput.Foreground = new SolidColorBrush(Colors.Black);
            }
        }

        private void CurveDistance_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(CurveDistanceInput.Text))
            {
                CurveDistanceInput.Text = "10";
                CurveDistanceInput.Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 136));
            }
            ValidateInputs();
        }

        /// <summary>
        /// Same placeholder behaviour for the laser tolerance box, with "0.1" as the default text.
        /// </summary>
        private void LaserTolerance_GotFocus(object sender, RoutedEventArgs e)
        {
            if (LaserToleranceInput.Text == "0.1")
            {
                LaserToleranceInput.Text = "";
                LaserToleranceInput.Foreground = new SolidColorBrush(Colors.Black);
            }
        }

        private void LaserTolerance_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(LaserToleranceInput.Text))
            {
                LaserToleranceInput.Text = "0.1";
                LaserToleranceInput.Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 136));
            }
            ValidateInputs();
        }

        /// <summary>
        /// Shared by all size boxes; clears the text only when it is one of the three placeholder
        /// words, so real numbers stay when the box is focused again.
        /// </summary>
        private void SizeBox_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (tb != null)
            {
                if (tb.Text == "length" || tb.Text == "width" || tb.Text == "thickness")
                {
                    tb.Text = "";
                    tb.Foreground = new SolidColorBrush(Colors.Black);
                }
            }
        }

        /// <summary>
        /// Restores the placeholder from Tag, which BuildSizeBox set to the same word, keeping the
        /// box and the RowItem in step through TextChanged.
        /// </summary>
        private void SizeBox_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (tb != null && string.IsNullOrWhiteSpace(tb.Text))
            {
                tb.Text = tb.Tag?.ToString();
                tb.Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 136));
            }
        }

        /// <summary>
        /// Returns the last segment of a layer full path, e.g. "Building::Walls::Exterior" gives
        /// "Exterior"; a path with no "::" is returned whole, and null or empty gives the fallback.
        /// </summary>
        internal static string ShortLayerName(string fullPath, string fallback)
        {
            if (string.IsNullOrEmpty(fullPath)) return fallback;
            var parts = fullPath.Split(new[] { "::" }, StringSplitOptions.None);
            return parts[parts.Length - 1];
        }

        /// <summary>
        /// Signature matches a TextChanged handler, so it can be wired to text boxes as well as
        /// called directly; it stops at the first failing check and disables the start button.
        /// </summary>
        private void ValidateInputs(object sender = null, TextChangedEventArgs e = null)
        {
            // Does nothing until StartBtn exists, since every outcome below writes to it.
            if (StartBtn == null) return;

            // Scale is either a single number or one fraction: "0.01" and "1/100" pass, while
            // "1/2/3" has three parts and "1/" has an empty part that fails to parse.
            string[] scaleParts = ScaleInput?.Text.Trim().Split('/');
            if (string.IsNullOrEmpty(ScaleInput?.Text.Trim()) || scaleParts.Length > 2 || !Array.TrueForAll(scaleParts, p => double.TryParse(p, out _)))
            {
                Disable();
                return;
            }

            string curveDistanceText = CurveDistanceInput?.Text.Trim();
            if (string.IsNullOrEmpty(curveDistanceText) || !double.TryParse(curveDistanceText, out _))
            {
                Disable();
                return;
            }

            string laserToleranceText = LaserToleranceInput?.Text.Trim();
            if (string.IsNullOrEmpty(laserToleranceText) || !double.TryParse(laserToleranceText, out _))
            {
                Disable();
                return;
            }

            // At least one row in any category is required; an entirely empty form cannot start.
            if (WallList.Count == 0 && SlabList.Count == 0 && RoofList.Count == 0 && WindowList.Count == 0)
            {
                Disable();
                return;
            }

            // Every row must have a layer and three positive sizes, e.g. a wall with L=3000,
            // W=200, T=0 fails because thickness must be greater than zero.
            foreach (var item in WallList)
            {
                if (string.IsNullOrEmpty(item.SelectedLayer) || !IsValidSize(item))
                {
                    Disable();
                    return;
                }
            }
            foreach (var item in SlabList)
            {
                if (string.IsNullOrEmpty(item.SelectedLayer) || !IsValidSize(item))
                {
                    Disable();
                    return;
                }
            }
            foreach (var item in RoofList)
            {
                if (string.IsNullOrEmpty(item.SelectedLayer) || !IsValidSize(item))
                {
                    Disable();
                    return;
                }
            }
            foreach (var item in WindowList)
            {
                if (string.IsNullOrEmpty(item.SelectedLayer) || !IsValidSize(item))
                {
                    Disable();
                    return;
                }
            }

            StartBtn.IsEnabled = true;
            StartBtn.Opacity = 1;
        }

        private void Disable()
        {
            StartBtn.IsEnabled = false;
            StartBtn.Opacity = 0.4;
        }

        /// <summary>
        /// Uses short-circuit evaluation, so parsing stops at the first value that is missing,
        /// non-numeric, zero or negative.
        /// </summary>
        private bool IsValidSize(RowItem item)
        {
            return double.TryParse(item.L, out double l) && l > 0 &&
                   double.TryParse(item.W, out double w) && w > 0 &&
                   double.TryParse(item.T, out double t) && t > 0;
        }

        /// <summary>
        /// Hands the link target to the shell so it opens in the default handler, and marks the
        /// event handled so the window itself does not navigate.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        /// <summary>
        /// Gathers every input on the UI thread before the worker starts, since the document and
        /// controls are read here and not inside the task.
        /// </summary>
        private async void Start_Click(object sender, RoutedEventArgs e)
        {
            LoadingOverlay.Visibility = Visibility.Visible;
            StartBtn.IsEnabled = false;
            StartBtn.Opacity = 0.4;

            string scaleText = ScaleInput.Text.Trim();
            // Trace: "1/100" splits to 1 and 100 and gives 0.01; "0.02" takes the else branch and
            // parses directly; the 0.01 initial value survives only when a fraction does not split
            // into two parsable parts.
            double scale = 0.01;
            if (scaleText.Contains("/"))
            {
                string[] parts = scaleText.Split('/');
                if (parts.Length == 2 && double.TryParse(parts[0], out double numerator) && double.TryParse(parts[1], out double denominator))
                {
                    scale = numerator / denominator;
                }
            }
            else
            {
                double.TryParse(scaleText, out scale);
            }

            double.TryParse(CurveDistanceInput.Text.Trim(), out double curveDistance);
            // Tries the invariant culture first so "0.1" works whatever the system locale, then
            // falls back to the current culture.
            if (!double.TryParse(LaserToleranceInput.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double laserTolerance))
                double.TryParse(LaserToleranceInput.Text.Trim(), out laserTolerance);

            // Unused slots get empty trees; Start_Click always passes all ten trees to Run,
            // whatever rows exist.
            DataTree<Brep> wall_1_Tree = WallList.Count > 0 ? GetBrepsFromLayer(WallList[0].SelectedLayer) : new DataTree<Brep>();
            DataTree<Brep> wall_2_Tree = WallList.Count > 1 ? GetBrepsFromLayer(WallList[1].SelectedLayer) : new DataTree<Brep>();
            DataTree<Brep> wall_3_Tree = WallList.Count > 2 ? GetBrepsFromLayer(WallList[2].SelectedLayer) : new DataTree<Brep>();
            DataTree<Brep> wall_4_Tree = WallList.Count > 3 ? GetBrepsFromLayer(WallList[3].SelectedLayer) : new DataTree<Brep>();
            DataTree<Brep> wall_5_Tree = WallList.Count > 4 ? GetBrepsFromLayer(WallList[4].SelectedLayer) : new DataTree<Brep>();
            DataTree<Brep> window_Tree = WindowList.Count > 0 ? GetBrepsFromLayer(WindowList[0].SelectedLayer) : new DataTree<Brep>();
            DataTree<Brep> slab_1_Tree = SlabList.Count > 0 ? GetBrepsFromLayer(SlabList[0].SelectedLayer) : new DataTree<Brep>();
            DataTree<Brep> slab_2_Tree = SlabList.Count > 1 ? GetBrepsFromLayer(SlabList[1].SelectedLayer) : new DataTree<Brep>();
            DataTree<Brep> slab_3_Tree = SlabList.Count > 2 ? GetBrepsFromLayer(SlabList[2].SelectedLayer) : new DataTree<Brep>();
            DataTree<Brep> roofTree = RoofList.Count > 0 ? GetBrepsFromLayer(RoofList[0].SelectedLayer) : new DataTree<Brep>();

            // Short layer names label each element, with fixed names such as "Wall_2" when the
            // slot is unused or the layer path is empty.
            string w1n = WallList.Count > 0 ? ShortLayerName(WallList[0].SelectedLayer, "Wall_1") : "Wall_1";
            string w2n = WallList.Count > 1 ? ShortLayerName(WallList[1].SelectedLayer, "Wall_2") : "Wall_2";
            string w3n = WallList.Count > 2 ? ShortLayerName(WallList[2].SelectedLayer, "Wall_3") : "Wall_3";
            string w4n = WallList.Count > 3 ? ShortLayerName(WallList[3].SelectedLayer, "Wall_4") : "Wall_4";
            string w5n = WallList.Count > 4 ? ShortLayerName(WallList[4].SelectedLayer, "Wall_5") : "Wall_5";
            string winn = WindowList.Count > 0 ? ShortLayerName(WindowList[0].SelectedLayer, "Window") : "Window";
            string s1n = SlabList.Count > 0 ? ShortLayerName(SlabList[0].SelectedLayer, "Slab_1") : "Slab_1";
            string s2n = SlabList.Count > 1 ? ShortLayerName(SlabList[1].SelectedLayer, "Slab_2") : "Slab_2";
            string s3n = SlabList.Count > 2 ? ShortLayerName(SlabList[2].SelectedLayer, "Slab_3") : "Slab_3";
            string rn = RoofList.Count > 0 ? ShortLayerName(RoofList[0].SelectedLayer, "Roof") : "Roof";

            // Sizes of unused slots stay 0; ParseSize fills only the slots that have a row.
            double w1l = 0, w1w = 0, w1t = 0, w2l = 0, w2w = 0, w2t = 0, w3l = 0, w3w = 0, w3t = 0, w4l = 0, w4w = 0, w4t = 0, w5l = 0, w5w = 0, w5t = 0;
            double winl = 0, winw = 0, wint = 0;
            double sl = 0, sw = 0, st = 0;
            double sl2 = 0, sw2 = 0, st2 = 0;
            double sl3 = 0, sw3 = 0, st3 = 0;
            double rl = 0, rw = 0, rt = 0;

            if (WallList.Count > 0) ParseSize(WallList[0], out w1l, out w1w, out w1t);
            if (WallList.Count > 1) ParseSize(WallList[1], out w2l, out w2w, out w2t);
            if (WallList.Count > 2) ParseSize(WallList[2], out w3l, out w3w, out w3t);
            if (WallList.Count > 3) ParseSize(WallList[3], out w4l, out w4w, out w4t);
            if (WallList.Count > 4) ParseSize(WallList[4], out w5l, out w5w, out w5t);
            if (WindowList.Count > 0) ParseSize(WindowList[0], out winl, out winw, out wint);
            if (SlabList.Count > 0) ParseSize(SlabList[0], out sl, out sw, out st);
            if (SlabList.Count > 1) ParseSize(SlabList[1], out sl2, out sw2, out st2);
            if (SlabList.Count > 2) ParseSize(SlabList[2], out sl3, out sw3, out st3);
            if (RoofList.Count > 0) ParseSize(RoofList[0], out rl, out rw, out rt);

            // A slot counts as present only when its row exists and its layer tree yielded at
            // least one Brep, so a chosen layer holding no solids is passed as absent.
            bool hasWall1 = WallList.Count > 0 && wall_1_Tree.DataCount > 0;
            bool hasWall2 = WallList.Count > 1 && wall_2_Tree.DataCount > 0;
            bool hasWall3 = WallList.Count > 2 && wall_3_Tree.DataCount > 0;
            bool hasWall4 = WallList.Count > 3 && wall_4_Tree.DataCount > 0;
            bool hasWall5 = WallList.Count > 4 && wall_5_Tree.DataCount > 0;
            bool hasWindow = WindowList.Count > 0 && window_Tree.DataCount > 0;
            bool hasSlab1 = SlabList.Count > 0 && slab_1_Tree.DataCount > 0;
            bool hasSlab2 = SlabList.Count > 1 && slab_2_Tree.DataCount > 0;
            bool hasSlab3 = SlabList.Count > 2 && slab_3_Tree.DataCount > 0;
            bool hasRoof = RoofList.Count > 0 && roofTree.DataCount > 0;

            // Captured into a local so the task and the finally block use the same processor
            // instance.
            WallAndSlab processor = _processor;

            _cts = new CancellationTokenSource();
            _progressFloor = 0;
            _progressTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            // Every 100 ms moves the bar a fraction of the way to the reported floor: at 10 with
            // floor 30 the gap is 20, the step is min(20 × 0.15 + 0.3, 20) = 3.3 and the bar goes
            // to 13.3. With a gap of 0.5 or less it creeps 0.1 per tick. It never exceeds 95 when
            // PaymentRequired is set, otherwise 97, and only the finally block sets 100.
            _progressTimer.Tick += (s, args) =>
            {
                double cap = _processor != null && _processor.PaymentRequired ? 95 : 97;
                double cur = ProgressBar.Value;
                if (cur >= cap) return;
                double gap = _progressFloor - cur;
                double step = gap > 0.5 ? Math.Min(gap * 0.15 + 0.3, gap) : 0.1;
                double next = Math.Min(cur + step, cap);
                ProgressBar.Value = next;
                ProgressText.Text = $"{(int)next}%";
            };
            _progressTimer.Start();

            // Progress created on the UI thread; reports raise the floor but never lower it, so
            // out-of-order or repeated percents cannot move the bar back.
            var progress = new Progress<int>(percent =>
            {
                Dispatcher.Invoke(() =>
                {
                    _progressFloor = Math.Max(_progressFloor, percent);
                });
            });

            bool failed = false;
            try
            {
                // Passing the token to Task.Run as well means a cancel before the task starts
                // throws TaskCanceledException, which is caught and ignored like cancellation from
                // inside Run.
                await Task.Run(() => processor.Run(
                    wall_1_Tree, wall_2_Tree, wall_3_Tree, wall_4_Tree, wall_5_Tree, window_Tree,
                    slab_1_Tree, slab_2_Tree, slab_3_Tree, roofTree, scale, curveDistance, laserTolerance,
                    w1l, w1w, w1t, w2l, w2w, w2t, w3l, w3w, w3t, w4l, w4w, w4t, w5l, w5w, w5t,
                    winl, winw, wint, sl, sw, st, sl2, sw2, st2, sl3, sw3, st3, rl, rw, rt,
                    hasWall1, hasWall2, hasWall3, hasWall4, hasWall5, hasWindow, hasSlab1, hasSlab2, hasSlab3, hasRoof,
                    w1n, w2n, w3n, w4n, w5n, winn, s1n, s2n, s3n, rn,
                    progress, _cts.Token,
                    () => Dispatcher.Invoke(() =>
                    {
                        // Once the window has begun its automatic close, the callback leaves the
                        // controls alone.
                        if (_isClosing) return;
                        LoadingHintText.Visibility = Visibility.Collapsed;
                        PaymentText.Text = "Baking in progress. Please do not touch Rhino until this window closes.";
                        PaymentText.Visibility = Visibility.Visible;
                    })
                ), _cts.Token);
                // Reached only when Run returned without throwing.
                RhinoApp.WriteLine("Done");
            }
            catch (TaskCanceledException)
            {
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Only non-cancellation errors mark the run as failed; the message and stack trace
                // go to the Rhino command line.
                failed = true;
                RhinoApp.WriteLine("Error: " + ex.Message);
                RhinoApp.WriteLine("StackTrace: " + ex.StackTrace);
            }
            finally
            {
                // Stopped before the final state is set, so a late tick cannot overwrite the bar
                // after it is set to 100.
                _progressTimer?.Stop();
                _progressTimer = null;
                // Three outcomes: when PaymentRequired is set, the overlay and payment text stay
                // up and Start is re-enabled; a failed run hides the overlay so inputs can be
                // fixed; anything else, cancellation included, fills the bar and closes the
                // window.
                if (processor.PaymentRequired)
                {
                    ProgressBar.Visibility = Visibility.Visible;
                    ProgressText.Visibility = Visibility.Visible;
                    PaymentText.Visibility = Visibility.Visible;
                    LoadingOverlay.Visibility = Visibility.Visible;
                    StartBtn.IsEnabled = true;
                    StartBtn.Opacity = 1;
                }
                else if (failed)
                {
                    LoadingOverlay.Visibility = Visibility.Collapsed;
                    StartBtn.IsEnabled = true;
                    StartBtn.Opacity = 1;
                }
                else
                {
                    ProgressBar.Visibility = Visibility.Visible;
                    ProgressText.Visibility = Visibility.Visible;
                    ProgressBar.Value = 100;
                    ProgressText.Text = "100%";
                    PaymentText.Visibility = Visibility.Collapsed;
                    LoadingOverlay.Visibility = Visibility.Collapsed;
                    StartBtn.IsEnabled = true;
                    StartBtn.Opacity = 1;
                    // Both flags are set before Close() so the Closing handler skips the prompt
                    // and the UI callback ignores late calls.
                    _closeWithoutConfirm = true;
                    _isClosing = true;
                    Close();
                }
            }
        }

        /// <summary>
        /// A value that fails to parse leaves its output at 0; ValidateInputs has already required
        /// all three to be positive before Start can be clicked.
        /// </summary>
        private void ParseSize(RowItem item, out double l, out double w, out double t)
        {
            double.TryParse(item.L, out l);
            double.TryParse(item.W, out w);
            double.TryParse(item.T, out t);
        }

        /// <summary>
        /// Returns an empty tree for an empty name or an unknown layer, which makes the matching
        /// has-flag in Start_Click false.
        /// </summary>
        private DataTree<Brep> GetBrepsFromLayer(string layerName)
        {
            DataTree<Brep> tree = new DataTree<Brep>();

            if (string.IsNullOrEmpty(layerName)) return tree;

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // Resolves by full path first, as produced by GetRhinoLayers, then falls back to a
            // lookup by plain name.
            int layerIndex = doc.Layers.FindByFullPath(layerName, RhinoMath.UnsetIntIndex);

            Rhino.DocObjects.Layer layer = layerIndex != RhinoMath.UnsetIntIndex ? doc.Layers[layerIndex] : doc.Layers.FindName(layerName);

            if (layer == null) return tree;
            // One counter shared by the whole recursion gives every Brep its own branch {0}, {1},
            // {2} … across the layer and all its sublayers.
            int idx = 0;
            CollectBrepsFromLayerRecursive(doc, layer, tree, ref idx);

            return tree;
        }

        /// <summary>
        /// Walks depth-first: objects on this layer first, then each child layer in turn, so branch
        /// order follows that traversal.
        /// </summary>
        private void CollectBrepsFromLayerRecursive(RhinoDoc doc, Rhino.DocObjects.Layer layer, DataTree<Brep> result, ref int idx)
        {
            Rhino.DocObjects.RhinoObject[] objs = doc.Objects.FindByLayer(layer);
            if (objs != null)
            {
                foreach (var obj in objs)
                {
                    // Breps are taken as they are and extrusions are converted; objects of any
                    // other geometry type are skipped and use no branch number.
                    Brep brep = obj.Geometry as Brep;
                    if (brep == null)
                    {
                        Extrusion ext = obj.Geometry as Extrusion;
                        if (ext != null) brep = ext.ToBrep();
                    }
                    if (brep != null)
                    {
                        result.Add(brep, new Grasshopper.Kernel.Data.GH_Path(idx));
                        idx++;
                    }
                }
            }
            // A null child list is treated as empty, which ends the recursion at leaf layers.
            foreach (var child in layer.GetChildren() ?? new Rhino.DocObjects.Layer[0])
            {
                CollectBrepsFromLayerRecursive(doc, child, result, ref idx);
            }
        }
    }
}
