/*
 * Chooses the progress content template. The project's progress view model gets the multi-stage
 * template when its computation is a MultiComputation and the single template otherwise, and other
 * items fall back to the base selector.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using LorsaRa.Common.Computations;
using LorsaRa.UI.WPF;

namespace BuildingDesign.Computations
{
    public class ComputationProgressViewModelTemplateSelector : DataTemplateSelector
    {
        public static readonly ComputationProgressViewModelTemplateSelector Instance = new ComputationProgressViewModelTemplateSelector();

        public override DataTemplate SelectTemplate(Object item, DependencyObject container)
        {
            // ComputationProgressViewModel here resolves to the subclass in this namespace, not to
            // the LorsaRa.UI.WPF base type.
            if (item is ComputationProgressViewModel)
            {
                if (((item as ComputationProgressViewModel).Computation is MultiComputation))
                {
                    return LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(BuildingDesignInitialization), "MultiComputationProgressContentTemplate");
                }
                else
                {
                    return LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(BuildingDesignInitialization), "ComputationProgressContentTemplate");
                }
            }

            return base.SelectTemplate(item, container);
        }
    }
}
