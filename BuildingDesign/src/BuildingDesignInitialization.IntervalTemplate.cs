/*
 * Registers two view-host templates for one value type T that share the same interval view: one
 * edits an Interval<T> directly, the other edits the containment inside a ContainmentCondition<T>.
 */
using LorsaRa.Common;
using LorsaRa.Common.Containments;
using LorsaRa.UI.WPF;
using System.Windows;
using System.Windows.Data;
using BuildingDesign.UI.WPF.Condition;


namespace BuildingDesign
{
    public partial class BuildingDesignInitialization : AppInitialization<BuildingDesignInitialization>, System.ComponentModel.INotifyPropertyChanged
    {
        void AddIntervalTemplate<T>(ResourceDictionary resources, DataTemplate view, IValueConverter? converter)
        {
            // The first host wraps the interval in an IntervalEditorViewModel and gets its value
            // through the assigning editor binding.
            var viewhost = LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<IIntervalWritable<T>>(view,
                ValueControl.CreateAssigningEditorBinding(null, null),
                (viewhost, interval) => new IntervalEditorViewModel(interval));
            LorsaRa.UI.WPF.Helper.Add(resources, viewhost, ValueControl.AssigningEditorContext, typeof(LorsaRa.Common.Containments.Interval<T>));
            
            // The same view is reused, bound two-way to Containment so edits flow back into the
            // condition.
            viewhost = LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<IIntervalWritable<T>>(view,
                new Binding("Containment") { Mode = BindingMode.TwoWay },
                (viewhost, interval) => new ConditionViewModel(interval));
            // DataType ties this second template to ContainmentCondition<T>.
            viewhost.DataType = typeof(LorsaRa.Common.Conditions.ContainmentCondition<T>);
            LorsaRa.UI.WPF.Helper.Add(resources, viewhost);
        }
    }
}
