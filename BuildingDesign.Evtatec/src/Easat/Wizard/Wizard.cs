/*
 * Sets up a wizard window with a minimum width of 300, the "NewEasatWizard" control path and a
 * shared control template, and gives it an EasatData instance. EasatData offers a list of products
 * to choose from, tracks the chosen one in SelectedEasat, and lists the Type and Name properties
 * that the view shows for each product.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using LorsaRa.Products;
using LorsaRa.Common;
using LorsaRa.UI.WPF.Wizard;
using LorsaRa.UI.WPF.UserSettings;
using LorsaRa.Data;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;

namespace BuildingDesign.Evtatec.Easat.Wizard
{
    public class Wizard : LorsaRa.UI.WPF.Wizard.Wizard
    {
        public Wizard()
        {
            MinWidth = 300;
            this.SetControlPath("NewEasatWizard");
            // FindResource throws if the key is absent from application resources. The `as` cast
            // leaves the template null if the resource is not a DataTemplate.
            base.WizardControlTemplate = System.Windows.Application.Current.FindResource(BuildingDesign.Helper.DefaultWizardControlsTemplateKey) as DataTemplate;
            base.Data =  new EasatData();
        }

        public class EasatData : WizardDataBase
        {
            private NotifyChangeList<Product> _easats;

            public EasatData()
                : base()
            {
                _easats = new NotifyChangeList<Product>(false);
                // The list starts with a single blank Product, so there is always one entry to
                // choose.
                _easats.Add(new Product());
            }

            public Product SelectedEasat
            {
                get { return (Product)GetValue(SelectedEasatProperty); }
                set { SetValue(SelectedEasatProperty, value); }
            }
            public NotifyChangeList<Product> Easats
            {
                get { return _easats; }
            }
            /// <summary>
            /// Defaults to null, so nothing is selected until the view or caller sets a product.
            /// </summary>
            public static readonly DependencyProperty SelectedEasatProperty = DependencyProperty.Register("SelectedEasat", typeof(Product), typeof(EasatData), new PropertyMetadata(null));

            public IEnumerable<IProperty> EasatProperties
            {
                get
                {
                    yield return Product.TypeProperty;
                    yield return ItemWithNameDescription.NameProperty;
                }
            }
        }
    }
}
