/*
 * Represents a user scene view as a report item and writes changes of the item's IsEnabled back to
 * the view's Print flag. A nested activator creates an empty instance through the private
 * constructor during deserialization.
 */
using System;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;

namespace BuildingDesign.Report;

public class UserSceneViewItem : Item
{
	private UserSceneViewItem()
		: base()
	{
	}

	public UserSceneViewItem(Project.Project project, UserSceneView view, bool addToTableOfContent = true)
		: base(project, "UserSceneView", view.Print, false, addToTableOfContent)
	{

	}

	protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
	{
		base.DoOnPropertyChanged(propertyName, newValue, oldValue);

		// Enabling or disabling the item is written back to the view's Print flag so both stay in
		// step.
		if (propertyName is nameof(IsEnabled)) {
			// Nothing is written back when Data is not a scene node paired with its view.
			if (Data is Tuple<ISceneNode<Vector3>, UserSceneView> a) {
				a.Item2.Print = IsEnabled;
			}
		}
	}

	public class Activator : Item.Activator
	{
		public override object CreateObject(IDeserializationData data)
		{
			return new UserSceneViewItem();
		}
	}
}
