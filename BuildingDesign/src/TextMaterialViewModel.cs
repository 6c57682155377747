/*
 * This view model edits a TextMaterial through separate font properties and keeps the two in sync
 * both ways. Changing any style property builds a new TextMaterial from all of them and assigns it
 * to Model. Assigning a Model copies its values back into the properties. While that copy runs,
 * _skipPropertyChange is set so the copied values do not build yet another material. Text is held
 * beside the material and takes no part in either direction.
 */
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.WPF.Converters;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.MVVM;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;
using System.Windows.Data;
using static BuildingDesign.TextMaterialViewModel;
using FontStyles = LorsaRa.Modelling.Materials.FontStyles;
using FontWeights = LorsaRa.Modelling.Materials.FontWeights;
using FontStretches = LorsaRa.Modelling.Materials.FontStretches;
using TextDecorations = LorsaRa.Modelling.Materials.TextDecorations;

namespace BuildingDesign
{
    public class TextMaterialViewModel : SimpleViewModelBase<TextMaterial<Vector3>>
    {
        public TextMaterialViewModel()
        {
            NavigationConfiguration.NavigationType = NavigationType.FullPage;
        }
        public double Size
        {
            get { return _size; }
            set { this.SetValue(nameof(Size), _size != value, value, ref _size); }
        }
        public FontWeights Weight
        {
            get { return _weight; }
            set { this.SetValue(nameof(Weight), _weight != value, value, ref _weight); }
        }
        public FontStyles Style
        {
            get { return _style; }
            set { this.SetValue(nameof(Style), _style != value, value, ref _style); }
        }
        public LorsaRa.Common.Colors.IColor Color
        {
            get { return _color; }
            set { this.SetValue(nameof(Color), _color != value, value, ref _color); }
        }
        public string Family
        {
            get { return _family; }
            set { this.SetValue(nameof(Family), _family != value, value, ref _family); }
        }
        /// <summary>
        /// Text is not in the list that triggers a rebuild, so editing it leaves Model unchanged.
        /// </summary>
        public string Text
        {
            get
            {
                return _text;
            }
            set
            {
                this.SetValue(nameof(Text), _text != value, value, ref _text);
            }
        }
        public TextHorizontalAlignment HorizontalAlignment
        {
            get { return _horizontalAlignment; }
            set { this.SetValue(nameof(HorizontalAlignment), _horizontalAlignment != value, value, ref _horizontalAlignment); }
        }
        /// <summary>
        /// Italic maps to true and every other style to false; converting back gives Italic for
        /// true and Normal for false.
        /// </summary>
        public static readonly IValueConverter FontStyleConverter = new DelegateConverter( v => (FontStyles)v == FontStyles.Italic, v => (bool)v ? FontStyles.Italic : FontStyles.Normal);
        /// <summary>
        /// Any weight of Bold or heavier counts as true, but converting true back always yields
        /// Bold, and false yields Normal.
        /// </summary>
        public static readonly IValueConverter FontWeightConverter = new DelegateConverter(v => (FontWeights)v >= FontWeights.Bold, v => (bool)v ? FontWeights.Bold : FontWeights.Normal);

        public enum TextHorizontalAlignment { Left, Center, Right }

        public double[] FontSizes
        {
            get
            {
                // A new array of 100 sizes is built on every read: index 0 holds 100 and index 99
                // holds 10000.
                double[] result = new double[100];
                for (int i = 0; i < 100; i++)
                {
                    result[i] = (i + 1) * 100;
                }
                return result;
            }
        }

        public override void Clear()
        {
            base.Clear();
            // After the base clear, the material is dropped as well.
            Model = null;
        }
        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);
            // Only these six properties rebuild the material, and only outside a copy from
            // OnModelChanged.
            if(propertyName is nameof(Size) or nameof(Family) or nameof(Weight) or nameof(Color) or nameof(Style) or nameof(HorizontalAlignment))
            {
                if (!_skipPropertyChange)
                {
                    SetTextAlignment(HorizontalAlignment, out var alignment, out var anchor);
                    // The box has zero size and a vertically centered alignment; its anchor and
                    // horizontal alignment come from SetTextAlignment.
                    var box = new ContentBox<Vector3>(Size2.Zero, anchor, alignment, Alignment.Center, 0.0, null);
                    // Stretch and decorations are fixed at Medium and None, so any other values on
                    // an incoming model are not kept on rebuild.
                    Model = new TextMaterial<Vector3>(Family, Size, FontStretches.Medium, Style, Weight, TextDecorations.None, null, Color, box);
                }
            }
        }
        /// <summary>
        /// The flag is raised while values are copied so their setters do not rebuild Model, then
        /// cleared. A null model leaves the properties at their previous values.
        /// </summary>
        protected override void OnModelChanged(TextMaterial<Vector3> newValue, TextMaterial<Vector3> oldValue)
        {
            base.OnModelChanged(newValue, oldValue);
            _skipPropertyChange = true;
            if (newValue != null)
            {
                Family = newValue.Family;
                Color = newValue.Color;
                Size = newValue.Size;
                Weight = newValue.Weight;
                Style = newValue.Style;
                // Begin maps to Left and End to Right, and any other alignment maps to Center, the
                // reverse of SetTextAlignment.
                if (newValue.Box.HorizontalAlignment == Alignment.Begin)
                    HorizontalAlignment = TextHorizontalAlignment.Left;
                else if (newValue.Box.HorizontalAlignment == Alignment.End)
                    HorizontalAlignment = TextHorizontalAlignment.Right;
                else HorizontalAlignment = TextHorizontalAlignment.Center;
            }
            _skipPropertyChange = false;
        }
        protected override void InitCommands()
        { }

        /// <summary>
        /// Left gives Begin with a West anchor, Right gives End with an East anchor, and anything
        /// else gives Center for both.
        /// </summary>
        private static void SetTextAlignment(TextHorizontalAlignment alignment, out Alignment horizontalAlignment, out RelativePositions anchor)
        {
            switch (alignment)
            {
                case TextHorizontalAlignment.Left:
                    horizontalAlignment = Alignment.Begin;
                    anchor = RelativePositions.West;
                    break;
                case TextHorizontalAlignment.Right:
                    horizontalAlignment = Alignment.End;
                    anchor = RelativePositions.East;
                    break;
                default:
                    horizontalAlignment = Alignment.Center;
                    anchor = RelativePositions.Center;
                    break;
            }
        }

        private TextHorizontalAlignment _horizontalAlignment;
        private bool _skipPropertyChange;
        private double _size;
        private FontWeights _weight;
        private FontStyles _style;
        private LorsaRa.Common.Colors.IColor _color;
        private string _family;
        private string _text;
    }
}
