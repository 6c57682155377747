/*
 * Shows one pane of an opening frame, at Row and Column, as layers stacked in one grid cell: a
 * tinted glass layer whose border band stands for the frame, a thin outline on the band's inner
 * edge, thickness editors and a description. The frame is either uniform, edited through
 * CommonThickness, or per side, edited through the four side properties, and any change of
 * UniformThickness rebuilds every child through Setup. Each thickness edit goes through
 * OnFrameThicknessChanged, which sends the new FrameThickness to the owning OpeningFrame and then
 * resizes the existing layers in place. Thickness values are in meters and are drawn at 100 units
 * per meter.
 */
using LorsaRa.Common.MVVM.Validation;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using LorsaRa.UI.WPF.PropertyDefinitions;
using LorsaRa.UI.WPF;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using LorsaRa.Common;
using System.Linq;
using BuildingDesign.Properties;
using Metadata = LorsaRa.Common.Metadata;

namespace BuildingDesign.Opening
{
    public class OpeningPartControl : Grid
    {
        /// <summary>
        /// The five thickness values call OnFrameThicknessChanged on change, UniformThickness calls
        /// OnUniformThicknessChanged, and FrameThickness and Description only store their value.
        /// </summary>
        public static readonly DependencyProperty CommonThicknessProperty;
        public static readonly DependencyProperty FrameThicknessProperty;
        public static readonly DependencyProperty DescriptionProperty;
        public static readonly DependencyProperty LeftThicknessProperty;
        public static readonly DependencyProperty TopThicknessProperty;
        public static readonly DependencyProperty RightThicknessProperty;
        public static readonly DependencyProperty BottomThicknessProperty;
        public static readonly DependencyProperty UniformThicknessProperty;

        /// <summary>
        /// Property descriptions of the five thickness values, used as the Property of each
        /// PropertyControl editor; their range, step, format and units are set once in the static
        /// constructor.
        /// </summary>
        public static readonly IProperty CommonThicknessIProperty;
        public static readonly IProperty LeftThicknessIProperty;
        public static readonly IProperty TopThicknessIProperty;
        public static readonly IProperty RightThicknessIProperty;
        public static readonly IProperty BottomThicknessIProperty;

        /// <summary>
        /// These tags mark the description, glass and frame children so the change handler can find
        /// them again among Children, which Setup recreates on each rebuild.
        /// </summary>
        private const string _descriptionTextBoxTag = "_descriptionTextBoxTag";
        private const string _glassBorderTag = "_glassBorderTag";
        private const string _frameBorderTag = "_frameBorderTag";

        /// <summary>
        /// While true, OnFrameThicknessChanged returns at once, so a run of thickness assignments
        /// neither reaches the frame nor resizes the layers.
        /// </summary>
        private bool _skip;
        private string _description;
        /// <summary>
        /// Receives each thickness edit for this Row and Column; while it is null, edits only
        /// change the properties and the layers are not resized.
        /// </summary>
        private OpeningFrame _frame;

        static OpeningPartControl()
        {
            // The thickness values default to 0 and UniformThickness to true, so a new control
            // starts in uniform mode with no visible band.
            CommonThicknessProperty = DependencyProperty.Register("CommonThickness", typeof(double), typeof(OpeningPartControl), new PropertyMetadata(0.0, OnFrameThicknessChanged));
            FrameThicknessProperty = DependencyProperty.Register("FrameThickness", typeof(FrameThickness), typeof(OpeningPartControl), new PropertyMetadata(new FrameThickness(0.0)));
            DescriptionProperty = DependencyProperty.Register("Description", typeof(string), typeof(OpeningPartControl), new PropertyMetadata());
            LeftThicknessProperty = DependencyProperty.Register("LeftThickness", typeof(double), typeof(OpeningPartControl), new PropertyMetadata(0.0, OnFrameThicknessChanged));
            TopThicknessProperty = DependencyProperty.Register("TopThickness", typeof(double), typeof(OpeningPartControl), new PropertyMetadata(0.0, OnFrameThicknessChanged));
            RightThicknessProperty = DependencyProperty.Register("RightThickness", typeof(double), typeof(OpeningPartControl), new PropertyMetadata(0.0, OnFrameThicknessChanged));
            BottomThicknessProperty = DependencyProperty.Register("BottomThickness", typeof(double), typeof(OpeningPartControl), new PropertyMetadata(0.0, OnFrameThicknessChanged));
            UniformThicknessProperty = DependencyProperty.Register("UniformThickness", typeof(bool), typeof(OpeningPartControl), new PropertyMetadata(true, OnUniformThicknessChanged));
            // The display length quality is read once, when the type is first used, and all five
            // editors share it.
            Quality<double> lengthQuality = ApplicationSettings.Instance.GetValue<Quality<double>>(BuildingDesign.Helper.LenghtQualityProperty);
            CommonThicknessIProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<OpeningPartControl>(nameof(CommonThickness), true, false, null);
            LeftThicknessIProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<OpeningPartControl>(nameof(LeftThickness), true, false, null);
            TopThicknessIProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<OpeningPartControl>(nameof(TopThickness), true, false, null);
            RightThicknessIProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<OpeningPartControl>(nameof(RightThickness), true, false, null);
            BottomThicknessIProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<OpeningPartControl>(nameof(BottomThickness), true, false, null);
            SetupThicknessProperty(CommonThicknessIProperty, lengthQuality);
            SetupThicknessProperty(LeftThicknessIProperty, lengthQuality);
            SetupThicknessProperty(TopThicknessIProperty, lengthQuality);
            SetupThicknessProperty(RightThicknessIProperty, lengthQuality);
            SetupThicknessProperty(BottomThicknessIProperty, lengthQuality);
        }

        /// <summary>
        /// UniformThickness is set before the thickness values, and _skip keeps those assignments
        /// out of the change handler; _frame is only stored afterwards. If UniformThickness turns
        /// false here, OnUniformThicknessChanged runs Setup before the description is stored, and
        /// the final Setup call rebuilds the children with it.
        /// </summary>
        public OpeningPartControl(OpeningFrame frame, int row, int column, FrameThickness frameThickness, string description)
        {
            Row = row;
            Column = column;
            FrameThickness = frameThickness;
            UniformThickness = frameThickness.IsUniform;
            _skip = true;
            if(UniformThickness)
            {
                // In uniform mode the left side alone supplies the common value.
                CommonThickness = frameThickness.Left;
            }
            else
            {
                LeftThickness = frameThickness.Left;
                TopThickness = frameThickness.Top;
                RightThickness = frameThickness.Right;
                BottomThickness = frameThickness.Bottom;
            }
            _skip = false;
            _frame = frame;
            _description = description;
            Setup();
        }

        public double CommonThickness { get { return (double)GetValue(CommonThicknessProperty); } set { SetValue(CommonThicknessProperty, value); } }
        public double LeftThickness { get { return (double)GetValue(LeftThicknessProperty); } set { SetValue(LeftThicknessProperty, value); } }
        public double TopThickness { get { return (double)GetValue(TopThicknessProperty); } set { SetValue(TopThicknessProperty, value); } }
        public double BottomThickness { get { return (double)GetValue(BottomThicknessProperty); } set { SetValue(BottomThicknessProperty, value); } }
        public double RightThickness { get { return (double)GetValue(RightThicknessProperty); } set { SetValue(RightThicknessProperty, value); } }
        public FrameThickness FrameThickness { get { return (FrameThickness)GetValue(FrameThicknessProperty); } set { SetValue(FrameThicknessProperty, value); } }
        public string Description { get { return (string)GetValue(DescriptionProperty); } set { SetValue(DescriptionProperty, value); } }
        public bool UniformThickness { get { return (bool)GetValue(UniformThicknessProperty); } set { SetValue(UniformThicknessProperty, value); } }
        /// <summary>
        /// Grid position of this pane within the frame, passed back with every SetFrameThickness
        /// call.
        /// </summary>
        public int Row { get; }
        public int Column { get; }

        /// <summary>
        /// Glass layer: a blue fill with alpha 50 of 255, whose gray border band is as wide as the
        /// frame sides and stands for the frame itself.
        /// </summary>
        private Border CreateGlass()
        {
            Border border = new Border();
            border.Tag = _glassBorderTag;
            border.Background = new SolidColorBrush(new Color() { R = 0, G = 0, B = 255, A = 50 });
            border.BorderBrush = Brushes.Gray;
            border.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            border.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            SetupGlassBorder(border);
            return border;
        }

        /// <summary>
        /// A one-unit dark blue outline inset by the frame thickness, so it traces the inner edge
        /// of the glass band; with a CommonThickness of 0.05, both the band and the inset are 5
        /// units.
        /// </summary>
        private Border CreateFrame()
        {
            Border border = new Border();
            border.Tag = _frameBorderTag;
            border.BorderBrush = Brushes.DarkBlue;
            border.BorderThickness = new Thickness(1);
            border.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            border.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            SetupFrameBorder(border);
            return border;
        }

        /// <summary>
        /// Rebuilds all children for the current mode. No rows or columns are defined, so every
        /// child shares the single cell, is placed only by its alignment and draws over the
        /// children added before it; the description comes last and lies on top.
        /// </summary>
        private void Setup()
        {
            base.Children.Clear();
            this.Children.Add(CreateGlass());
            this.Children.Add(CreateFrame());
            if (UniformThickness)
            {
                StackPanel sp = new StackPanel();
                sp.Orientation = System.Windows.Controls.Orientation.Horizontal;
                sp.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                sp.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                IconCheckBox icb = new IconCheckBox()
                {
                    CheckedIconName = "Locked",
                    UnCheckedIconName = "Unlocked",
                    Padding = new Thickness(5)
                };
                // The box reflects UniformThickness, with this control as the binding source
                // rather than the DataContext; the tool tip text differs between the two modes.
                icb.SetBinding(IconCheckBox.IsCheckedProperty, new System.Windows.Data.Binding(nameof(UniformThickness)) { Source = this });
                icb.ToolTip = BuildingDesign.Properties.Resources.OpeningFrameIrregular;
                icb.Margin = new Thickness(0, 0, 5, 0);
                sp.Children.Add(icb);
                // A single editor for CommonThickness sits beside the check box, both centered in
                // the pane.
                PropertyControl pc = new PropertyControl()
                {
                    Property = CommonThicknessIProperty,
                    Item = this
                };
                sp.Children.Add(pc);
                this.Children.Add(sp);
            }
            else
            {
                IconCheckBox icb = new IconCheckBox()
                {
                    CheckedIconName = "Locked",
                    UnCheckedIconName = "Unlocked",
                    Padding = new Thickness(5)
                };
                icb.SetBinding(IconCheckBox.IsCheckedProperty, new System.Windows.Data.Binding(nameof(UniformThickness)) { Source = this });
                icb.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                icb.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                icb.ToolTip = BuildingDesign.Properties.Resources.OpeningFrameUniform;
                this.Children.Add(icb);
                // Each side editor is aligned to its own edge: left and right are centered
                // vertically, top and bottom horizontally.
                AddThicknessPropertyControl(new PropertyControl()
                {
                    Property = LeftThicknessIProperty,
                    Item = this
                }, System.Windows.HorizontalAlignment.Left, System.Windows.VerticalAlignment.Center);
                AddThicknessPropertyControl(new PropertyControl()
                {
                    Property = TopThicknessIProperty,
                    Item = this
                }, System.Windows.HorizontalAlignment.Center, System.Windows.VerticalAlignment.Top);
                AddThicknessPropertyControl(new PropertyControl()
                {
                    Property = RightThicknessIProperty,
                    Item = this
                }, System.Windows.HorizontalAlignment.Right, System.Windows.VerticalAlignment.Center);
                AddThicknessPropertyControl(new PropertyControl()
                {
                    Property = BottomThicknessIProperty,
                    Item = this
                }, System.Windows.HorizontalAlignment.Center, System.Windows.VerticalAlignment.Bottom);
            }
            // The text comes from the field set in the constructor, not from the Description
            // dependency property.
            TextBlock tb = new TextBlock()
            {
                Text = _description, 
                Tag = _descriptionTextBoxTag 
            };
            tb.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            tb.TextWrapping = System.Windows.TextWrapping.WrapWithOverflow; 
            // Hit testing is off, so clicks over the text reach the editors and the check box
            // beneath it.
            tb.IsHitTestVisible = false; 
            UpdateDescriptionTextBoxMargin(tb);
            this.Children.Add(tb);
        }

        /// <summary>
        /// Insets the description 5 units past the frame band. In uniform mode a CommonThickness of
        /// 0.1 gives 15 on every side. Per side, the top inset never drops below 40: a TopThickness
        /// of 0.1 gives 15, raised to 40, while 0.5 gives 55 and is kept. A null text block is
        /// ignored.
        /// </summary>
        private void UpdateDescriptionTextBoxMargin(TextBlock tb)
        {
            if(tb == null)
            {
                return;
            }
            if (UniformThickness)
            {
                tb.Margin = new Thickness(CommonThickness * 100 + 5);
            }
            else
            {
                double top = TopThickness * 100 + 5;
                if (top < 40)
                {
                    top = 40;
                }
                tb.Margin = new Thickness(LeftThickness * 100 + 5, top, RightThickness * 100 + 5, BottomThickness * 100 + 5);
            }
        }

        /// <summary>
        /// Sets the glass layer's gray band to the frame thickness at 100 units per meter, taken
        /// from CommonThickness or from each side.
        /// </summary>
        private void SetupGlassBorder(Border border)
        {
            if (UniformThickness)
            {
                border.BorderThickness = new Thickness(CommonThickness * 100);
            }
            else
            {
                border.BorderThickness = new Thickness(LeftThickness * 100, TopThickness * 100, RightThickness * 100, BottomThickness * 100);
            }
        }

        /// <summary>
        /// Uses the same widths as SetupGlassBorder, but as a margin, so the outline sits on the
        /// band's inner edge in both modes.
        /// </summary>
        private void SetupFrameBorder(Border border)
        {
            if (UniformThickness)
            {
                border.Margin = new Thickness(CommonThickness * 100);
            }
            else
            {
                border.Margin = new Thickness(LeftThickness * 100, TopThickness * 100, RightThickness * 100, BottomThickness * 100);
            }
        }

        /// <summary>
        /// Wraps a side editor in a half-transparent gray box, 5 units from the edge and padded by
        /// 5, and adds it to the grid with the given alignment.
        /// </summary>
        private void AddThicknessPropertyControl(PropertyControl pc, 
                                                 System.Windows.HorizontalAlignment horizontalAlignment, 
                                                 System.Windows.VerticalAlignment verticalAlignment)
        {
            Border c = new Border() { Child = pc };
            c.Background = new SolidColorBrush(new Color() { A = 125, R = 125, G = 125, B = 125 });
            c.HorizontalAlignment = horizontalAlignment;
            c.VerticalAlignment = verticalAlignment;
            c.Margin = new Thickness(5);
            c.Padding = new Thickness(5);
            base.Children.Add(c);
        }

        /// <summary>
        /// Runs on a change of any of the five thickness values. In uniform mode the frame gets
        /// CommonThickness on all sides, even when a side property changed; per side it gets the
        /// four side values. Once the frame is updated, the tagged layers are resized in place
        /// instead of rebuilt; the boxes around the side editors carry no tag and are left alone.
        /// </summary>
        private static void OnFrameThicknessChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OpeningPartControl c = d as OpeningPartControl;
            if (c._skip)
            {
                return;
            }
            if (c._frame != null)
            {
                FrameThickness frameThickness;
                if (c.UniformThickness)
                {
                    frameThickness = new FrameThickness(c.CommonThickness);
                }
                else
                {
                    frameThickness = new FrameThickness(c.LeftThickness, c.TopThickness, c.RightThickness, c.BottomThickness);
                }
                c._frame.SetFrameThickness(frameThickness, c.Row, c.Column);
                // Only the first tagged text block is updated, and Setup adds exactly one.
                foreach(var tb in c.Children.OfType<TextBlock>())
                {
                    if(Equals(_descriptionTextBoxTag, tb.Tag))
                    {
                        c.UpdateDescriptionTextBoxMargin(tb);
                        break;
                    }
                }
                foreach (var b in c.Children.OfType<Border>())
                {
                    if (Equals(_glassBorderTag, b.Tag))
                    {
                        c.SetupGlassBorder(b);
                    }
                    else if (Equals(_frameBorderTag, b.Tag))
                    {
                        c.SetupFrameBorder(b);
                    }
                }
            }
        }

        /// <summary>
        /// Leaving uniform mode copies CommonThickness to all four sides under _skip, so the frame
        /// is not updated and the handler is not run four times. Entering uniform mode sends
        /// CommonThickness to the frame: with sides 0.1, 0.2, 0.1, 0.1 and a CommonThickness of
        /// 0.15, the frame becomes 0.15 all round. In both cases Setup then rebuilds the children
        /// for the new mode.
        /// </summary>
        private static void OnUniformThicknessChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OpeningPartControl c = d as OpeningPartControl;
            if (!c.UniformThickness)
            {
                c._skip = true;
                // The chained assignment runs right to left, from Bottom to Left, and gives every
                // side the CommonThickness value.
                c.LeftThickness = c.TopThickness = c.RightThickness = c.BottomThickness = c.CommonThickness;
                c._skip = false;
            }
            else if (c._frame != null)
            {
                c._frame.SetFrameThickness(new FrameThickness(c.CommonThickness), c.Row, c.Column);
            }
            c.Setup();
        }

        /// <summary>
        /// Each thickness gets a validator for the range 0 to 2, an editor step of 0.01 and one
        /// decimal in display (format F1). It is stored in meters and displayed in the configured
        /// length quality, so at 100 units per meter a value of 2 gives a 200-unit band.
        /// </summary>
        private static void SetupThicknessProperty(IProperty property, Quality<double> lengthQuality)
        {
            Metadata.ValueValidator[property.Metadata] = new RangeValidationRule<double>(0.0, 2.0, true, true, null, null);
            Metadata.StepChange[property.Metadata] = 0.01;
            Metadata.NumberFormat[property.Metadata] = "F1";
            Metadata.Quality[property.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
            Metadata.DisplayQuality[property.Metadata] = lengthQuality;
        }
    }
}
