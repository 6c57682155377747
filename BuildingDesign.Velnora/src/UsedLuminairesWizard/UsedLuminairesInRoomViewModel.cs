using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Computations;
using BuildingDesign.Project;
using BuildingDesign.Velnora.LuminaireGroups;

namespace BuildingDesign.Velnora.UsedLuminairesWizard
{
	/// <summary>
	/// One row of the table of the luminaires used in the rooms: a room or area (or the total of all
	/// of them) with how many luminaires of each used type it holds, its area and the input power
	/// of its luminaires.
	/// </summary>
	public class UsedLuminairesInRoomViewModel
	{
		public static readonly IProperty NameProperty;
		public static readonly IProperty AreaProperty;
		public static readonly IProperty InputPowerProperty;
		public static readonly IProperty RelativeInputPowerProperty;

		private static readonly ObservableCollection<IProperty> _reportProperties = new();

		static UsedLuminairesInRoomViewModel()
		{
			NameProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<UsedLuminairesInRoomViewModel>(nameof(Name), true, false);
			LorsaRa.Common.Metadata.Name[NameProperty.Metadata] = BuildingDesign.Properties.Resources.Room;
			AreaProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<UsedLuminairesInRoomViewModel>(nameof(Area), true, false);
			LorsaRa.Common.Metadata.Name[AreaProperty.Metadata] = Properties.Resources.TotalArea;
			InputPowerProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<UsedLuminairesInRoomViewModel>(nameof(InputPower), true, false);
			LorsaRa.Common.Metadata.Name[InputPowerProperty.Metadata] = Properties.Resources.TotalInputPower;
			RelativeInputPowerProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<UsedLuminairesInRoomViewModel>(nameof(RelativeInputPower), true, false);
			LorsaRa.Common.Metadata.Name[RelativeInputPowerProperty.Metadata] = Properties.Resources.RelativeInputPower;
		}

		public UsedLuminairesInRoomViewModel(string name, double area, double[] quantities, double inputPower)
		{
			Name = name;
			Area = area;
			Quantities = quantities;
			InputPower = inputPower;
		}

		public string Name { get; }

		/// <summary>
		/// The floor area, in m².
		/// </summary>
		public double Area { get; }

		/// <summary>
		/// How many luminaires of each used type, in the order of the used luminaires.
		/// </summary>
		public double[] Quantities { get; }

		/// <summary>
		/// The input power of the luminaires, in W.
		/// </summary>
		public double InputPower { get; }

		/// <summary>
		/// The input power per floor area, in W/m²; 0 without an area.
		/// </summary>
		public double RelativeInputPower => Area > 0 ? InputPower / Area : 0;

		/// <summary>
		/// The columns of the table in the report: the room, its area, one column a used luminaire
		/// type (headed by its position), the input power and the input power per area. Made by
		/// <see cref="CreateUsedLuminairesInRoomReportProperties"/>.
		/// </summary>
		public static IEnumerable<IProperty> ReportProperties => _reportProperties;

		/// <summary>
		/// Makes the columns of the table of the luminaires used in the rooms for the luminaire
		/// types used in the project.
		/// </summary>
		public static void CreateUsedLuminairesInRoomReportProperties(BuildingDesign.Project.Project project)
		{
			var usedLuminaires = LuminaireData.GetUsedLuminaires(project, true, true);
			_reportProperties.Clear();
			_reportProperties.Add(NameProperty);
			_reportProperties.Add(AreaProperty);
			for (int i = 0; i < usedLuminaires.Count; i++)
			{
				int index = i;
				var property = new DelegateProperty("Luminaire" + i, typeof(UsedLuminairesInRoomViewModel), o => typeof(double),
					o => o is UsedLuminairesInRoomViewModel row && index < row.Quantities.Length ? Tuple.Create(true, (object)row.Quantities[index]) : Tuple.Create(false, (object)null),
					o => 0.0, null);
				LorsaRa.Common.Metadata.Name[property.Metadata] = usedLuminaires[i].Position;
				_reportProperties.Add(property);
			}
			_reportProperties.Add(InputPowerProperty);
			_reportProperties.Add(RelativeInputPowerProperty);
		}

		/// <summary>
		/// One row a room or area of the project that holds luminaires switched on in the modes.
		/// </summary>
		public static List<UsedLuminairesInRoomViewModel> CreateUsedLuminairesInRooms(BuildingDesign.Project.Project project, IList<LuminaireData> usedLuminaires, IList<Mode> modes)
		{
			var rows = new List<UsedLuminairesInRoomViewModel>();
			var scene = project.Scene();
			if (scene == null || usedLuminaires == null)
			{
				return rows;
			}

			foreach (var room in scene.FindSemanticPath("Room").Concat(scene.FindSemanticPath("Area")).Where(n => n.IsEnabledInStructure))
			{
				var quantities = new double[usedLuminaires.Count];
				double inputPower = 0;
				foreach (var group in room.FindSemanticPath("LuminaireGroup").OfType<ILuminaireGroup>().Where(g => !(g is IBindingNode) && g.IsEnabledInStructure && g.Luminaire != null))
				{
					int index = usedLuminaires.IndexOf(LuminaireData.GetLuminaireData(usedLuminaires, group.Luminaire));
					foreach (var luminaire in group.FindSemanticPath("Luminaire", true))
					{
						// The luminaire's own value in the mode, else its group's; 0 is switched off.
						double value = modes.Select(m => m.HasValue(luminaire) ? m.GetValue(luminaire, true) : m.GetValue(group, true)).DefaultIfEmpty(100).Max();
						if (value <= 0)
						{
							continue;
						}
						if (index >= 0)
						{
							quantities[index]++;
						}
						inputPower += LorsaRa.Products.Helper.InputPower(group.Luminaire) * value / 100.0;
					}
				}
				if (quantities.Any(q => q > 0))
				{
					rows.Add(new UsedLuminairesInRoomViewModel(room.Name, (room as BuildingDesign.Room.Room)?.Area ?? 0, quantities, inputPower));
				}
			}
			return rows;
		}

		/// <summary>
		/// The rows with a last row of their totals.
		/// </summary>
		public static List<UsedLuminairesInRoomViewModel> AppendRoomsSum(List<UsedLuminairesInRoomViewModel> rows)
		{
			if (rows.Count > 0)
			{
				var quantities = new double[rows[0].Quantities.Length];
				foreach (var row in rows)
				{
					for (int i = 0; i < quantities.Length; i++)
					{
						quantities[i] += row.Quantities[i];
					}
				}
				rows.Add(new UsedLuminairesInRoomViewModel(Properties.Resources.TotalForAllRooms, rows.Sum(r => r.Area), quantities, rows.Sum(r => r.InputPower)));
			}
			return rows;
		}
	}
}
