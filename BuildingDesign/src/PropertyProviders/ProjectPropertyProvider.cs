/*
 * Lists the rows for a building project. The project's own available properties come first,
 * followed by three grouped rows built from its supplier, customer and address. Only instances of
 * the building project type are accepted.
 */
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Data.Project;
using System.Collections.Generic;
using System.Windows;
using BProject = BuildingDesign.Project.Project;
using BProp = BuildingDesign.PropertyProviders;

namespace BuildingDesign.PropertyProviders
{
	public class ProjectPropertyProvider : PropertyProvider
	{
		protected override bool DoIsValid(object item)
		{
			return item is BProject;
		}

		protected override void DoPropertiesOf(object item, List<IProperty> properties)
		{
			BProject project = item as BProject;
			// Each sub-object's own available properties become one group under the matching
			// project property, and the order of the Add calls below sets the display order.
			IEnumerable<IProperty> supplierRow = LorsaRa.Common.PropertyDefinitions.Helper.SubPropertiesToGroup(LorsaRa.Data.Project.Project.SupplierProperty, (IHaveAvailableProperties)project.Supplier);
			IEnumerable<IProperty> customerRow = LorsaRa.Common.PropertyDefinitions.Helper.SubPropertiesToGroup(LorsaRa.Data.Project.Project.CustomerProperty, (IHaveAvailableProperties)project.Customer);
			IEnumerable<IProperty> addressRow = LorsaRa.Common.PropertyDefinitions.Helper.SubPropertiesToGroup(BProject.AddressProperty, (IHaveAvailableProperties)project.Address);
			properties.Add(project.AvailableProperties);
			properties.Add(supplierRow);
			properties.Add(customerRow);
			properties.Add(addressRow);
		}
	}
}
