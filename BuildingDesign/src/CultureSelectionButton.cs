/*
 * A toggle button that stands for one culture, held in its DataContext, and keeps itself in step
 * with the application-wide culture selector. Its check state is recomputed from the selector on
 * first load and on every Culture change. Checking it by click writes its culture back to the
 * selector. Opacity and cursor follow IsChecked through one-way bindings on itself.
 */
using LorsaRa.Common;
using LorsaRa.Common.WPF.Converters;
using LorsaRa.UI.WPF;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace BuildingDesign
{
    public class CultureSelectionButton : ToggleButton, IWeakEventListener
    {
        public CultureSelectionButton()
            : base()
        {
            // The weak listener keeps the shared selector from holding this button alive;
            // ReceiveWeakEvent runs on each Culture change.
            PropertyChangedEventManager.AddListener(CultureSelector, this, "Culture");
            base.Loaded += OnLoaded;

            SetBinding(UIElement.OpacityProperty, new Binding("IsChecked")
            {
                Mode = BindingMode.OneWay,
                Converter = new DelegateConverter(selected => ((bool)selected) ? 1.0 : 0.3),
                Source = this
            });

            SetBinding(FrameworkElement.CursorProperty, new Binding("IsChecked")
            {
                Mode = BindingMode.OneWay,
                Converter = new DelegateConverter(selected => ((bool)selected) ? Cursors.Arrow : Cursors.Hand),
                Source = this
            });
        }

        public bool ReceiveWeakEvent(System.Type managerType, object sender, System.EventArgs e)
        {
            // Recomputing from the selector is what unchecks the buttons of other cultures once
            // one is chosen.
            base.IsChecked = CultureSelector.Culture.Equals(base.DataContext);
            return true;
        }

        protected CultureSelector CultureSelector
        {
            get { return (Application.Current as ApplicationBase).CultureSelector; }
        }

        protected override void OnClick()
        {
            // A checked button swallows clicks, so the user cannot uncheck the current culture and
            // leave none selected.
            if (base.IsChecked.HasValue && base.IsChecked.Value) return;
            base.OnClick();
        }

        protected override void OnChecked(RoutedEventArgs e)
        {
            base.OnChecked(e);
            if (base.IsChecked.HasValue && base.IsChecked.Value) CultureSelector.Culture = base.DataContext as System.Globalization.CultureInfo;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing makes this sync run only on the first load; later changes arrive
            // through the weak event.
            base.Loaded -= OnLoaded;
            base.IsChecked = CultureSelector.Culture.Equals(base.DataContext);
        }
    }
}
