using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Products.Electrical;
using BuildingDesign.Project;
using BuildingDesign.Velnora.LuminaireGroups;

namespace BuildingDesign.Velnora.UsedLuminairesWizard
{
    /// <summary>
    /// This class manages data related to a luminaire.
    /// </summary>
    public class LuminaireData : NotifyPropertyChangeSimple, ISerializable
    {      
        #region Static Fields

        /// <summary>
        /// Defines the property Position.
        /// </summary>
        public static IProperty PositionProperty;

        /// <summary>
        /// Defines the property Memo.
        /// </summary>
        public static IProperty MemoProperty;

        /// <summary>
        /// Defines the property Quantity.
        /// </summary>
        public static IProperty QuantityProperty;

        /// <summary>
        /// Defines the dynamic property LastLuminairePosition
        /// </summary>
        public static DynamicProperty LastLuminairePositionProperty;
        #endregion

        #region Fields

        /// <summary>
        /// Backs the data in <see cref="Luminaire"/>.
        /// </summary>
        private Luminaire _luminaire;

        /// <summary>
        /// Backs the data in <see cref="Memo"/>.
        /// </summary>
        private string _memo;

        /// <summary>
        /// Backs the data in <see cref="Quantity"/>.
        /// </summary>
        private double _quantity;

        /// <summary>
        /// Backs the data in <see cref="Position"/>.
        /// </summary>
        private string _position;
        #endregion

        #region Construction

        /// <summary>
        /// Initializes static members of the class <see cref="LuminaireData"/>.
        /// </summary>
        static LuminaireData()
        {
            InitProperties();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LuminaireData"/> class.
        /// </summary>
        /// <param name="luminaire">The luminaire. This argument cannot be null.</param>
        /// <param name="quantity">The quantity.</param>
        /// <param name="position">The position.</param>
        /// <param name="memo">The memo.</param>
        /// <exception cref="T:System.ArgumentNullException">
        /// If <paramref name="luminaire"/> is null.
        /// </exception>
        public LuminaireData(Luminaire luminaire, double quantity, string position, string memo)
        {
            // Lookups and comparisons dereference Luminaire, so a null value is rejected here.
            ValidationHelper.ValidateNonNullArgument(luminaire, "luminaire");
            _luminaire = luminaire;
            _quantity = quantity;
            _position = position;
            _memo = memo;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets the luminaire value.
        /// </summary>
        public Luminaire Luminaire
        {
            get
            {
                return _luminaire;
            }
        }

        /// <summary>
        /// Gets or sets the quantity value of the property Quantity.
        /// </summary>
        public double Quantity
        {
            get
            {
                return _quantity;
            }
            set
            {
                // SetValue is given the change test, so setting an equal value does not raise a
                // change notification.
                SetValue(QuantityProperty.Name, _quantity != value, value, ref _quantity);
            }
        }

        /// <summary>
        /// Gets or sets the position value of the property Position.
        /// </summary>
        public string Position
        {
            get
            {
                return _position;
            }
            set
            {
                SetValue(PositionProperty.Name, _position != value, value, ref _position);
            }
        }

        /// <summary>
        /// Gets or sets the memo value of the property Memo.
        /// </summary>
        public string Memo
        {
            get
            {
                return _memo;
            }
            set
            {
                SetValue(MemoProperty.Name, _memo != value, value, ref _memo);
            }
        }
        #endregion

        #region ISerializable Members

        /// <summary>
        /// Serializes the object.
        /// </summary>
        /// <param name="data">The data.</param>
        public void Serialize(ISerializationData data)
        {
            // These keys must match the names read back in Activator.CreateObject.
            data.AddReferenceType<Luminaire>(_luminaire, "Luminaire");
            data.AddValueType<double>(_quantity, "Quantity");
            data.AddReferenceType<string>(_position, "Position");
            data.AddReferenceType<string>(_memo, "Memo");
        }
        #endregion

        #region Static Methods

        /// <summary>
        /// Gets the used luminaires from the specified project, by optionally only from enabled luminaire groups.
        /// </summary>
        /// <param name="project">The project.</param>
        /// <param name="onlyFromEnabledLuminaireGroups">if set to <see langword="true"/> only from enabled luminaire groups.</param>
        /// <param name="sort">if set to <see langword="true"/>  sort this data.</param>
        /// <returns>List of <see cref="LuminaireData"/>.</returns>
        public static List<LuminaireData> GetUsedLuminaires(BuildingDesign.Project.Project project, bool onlyFromEnabledLuminaireGroups, bool sort = true)
        {
            IEnumerable<LuminaireData> usedLuminaires = project.Value<IList<LuminaireData>>(Helper.UsedLuminairesProperty);
            // Returns the cached list unchanged only when the project has suppressed regeneration
            // and the stored value really is a List. In that case quantities are not recounted and
            // the onlyFromEnabledLuminaireGroups and sort arguments are ignored.
            if ((usedLuminaires is List<LuminaireData>) && project.Value<bool>(Helper.DoNotRegenerateUsedLuminairesProperty))
            {
                return usedLuminaires as List<LuminaireData>;
            }
            // A missing cache becomes an empty sequence, so the memo and position lookups below
            // find nothing and every type is treated as new.
            if (TypeHelper.IsNull(usedLuminaires))
            {
                usedLuminaires = Enumerable.Empty<LuminaireData>();
            }

            List<LuminaireData> newLuminaires = new();

            HashSet<LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>> luminaireGroups = new();
            List<ILuminaireGroup> newFoundLuminaireGroups = new();
            LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> sceneRoot = project.Scene();
            if (!TypeHelper.IsNull(sceneRoot))
            {
                sceneRoot.FindSemanticPath("LuminaireGroup", luminaireGroups, false);
                // Binding nodes also match the "LuminaireGroup" semantic path and are excluded, so
                // their luminaires are not counted a second time.
                luminaireGroups.RemoveWhere(g => g is IBindingNode);
                var luminairParent = new HashSet<LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>>();

                // Get all luminaires.
                foreach (ILuminaireGroup group in luminaireGroups.OfType<ILuminaireGroup>())
                {
                    if (!onlyFromEnabledLuminaireGroups || group.IsEnabledInStructure)
                    {
                        // The set is reused for each group and must be cleared first, or the
                        // counts would accumulate across groups.
                        luminairParent.Clear();
                        // The enabled-only flag is passed down as well, so in that mode disabled
                        // luminaires inside an enabled group are not counted.
                        group.FindSemanticPath("Luminaire", luminairParent, onlyFromEnabledLuminaireGroups);
                        int foundLuminaires = luminairParent.Count;
                        if (foundLuminaires > 0)
                        {
                            // Add found quantities.
                            LuminaireData data = newLuminaires.FirstOrDefault(li => Helper.EqualsWithOther(group.Luminaire, li.Luminaire));
                            if (!TypeHelper.IsNull(data))
                            {
                                data.Quantity += foundLuminaires;
                            }
                            else
                            {
                                // Check if this luminaire exists in book, so preserve the memo.
                                LuminaireData bookLuminaire = usedLuminaires.FirstOrDefault(li => Helper.EqualsWithOther(group.Luminaire, li.Luminaire));
                                if (TypeHelper.IsNull(bookLuminaire))
                                {
                                    // Types that are not yet cached are set aside, so that every
                                    // position carried over from the cache is in newLuminaires
                                    // before any new position is worked out.
                                    newFoundLuminaireGroups.Add(group);
                                }
                                else
                                {
                                    newLuminaires.Add(new LuminaireData(group.Luminaire, foundLuminaires, bookLuminaire.Position, bookLuminaire.Memo));
                                }
                            }
                        }
                    }
                }
            }

            // Add still not existing luminaries to the new list.
            string lastNewPosition = null;
            foreach (ILuminaireGroup newLuminaireGroup in newFoundLuminaireGroups)
            {
                LuminaireData data = newLuminaires.FirstOrDefault(li => Helper.EqualsWithOther(newLuminaireGroup.Luminaire, li.Luminaire));
                if (!TypeHelper.IsNull(data))
                {
                    // This later pass counts enabled direct children, not the semantic-path result
                    // used above, so the two passes can count differently for the same group.
                    data.Quantity += newLuminaireGroup.Children.Where(n => n.IsEnabled).Count();
                }
                else
                {
                    // Every type that gets a new position is stored as the project's last
                    // position when the list is cached. The next type then continues from that
                    // one: "B", then "C", and so on.
                    string nextLuminairePosition = TypeHelper.IsNull(lastNewPosition) ? GetNextLuminairePosition(project, newLuminaires) : GetNextLuminairePosition(lastNewPosition);
                    lastNewPosition = nextLuminairePosition;
                    if (!onlyFromEnabledLuminaireGroups)
                    {
                        project.SetValueFast(LastLuminairePositionProperty, nextLuminairePosition);
                    }
                    // New types start with a null memo.
                    newLuminaires.Add(new LuminaireData(newLuminaireGroup.Luminaire, newLuminaireGroup.Children.Where(n => n.IsEnabled).Count(), nextLuminairePosition, null));
                }
            }

            // Sort.
            if ((newLuminaires.Count > 0) & sort)
            {
                newLuminaires.Sort((LuminaireData l1, LuminaireData l2) =>
                {
                    // Sorts by culture-sensitive string comparison of positions, so "Z10" comes
                    // before "Z2". Null positions sort first.
                    return String.Compare(l1.Position, l2.Position);
                });
            }            
            // Only the full list, counted from all groups, is cached. A list filtered to enabled
            // groups would otherwise replace it and lose the memos of types found only in disabled
            // groups.
            if (!onlyFromEnabledLuminaireGroups)
            {
                // Only store all luminaires.
                project.SetValueFast((DynamicProperty)Helper.UsedLuminairesProperty, newLuminaires);
            }

            return newLuminaires;
        }

        /// <summary>
        /// Gets the luminaire data of the specified used luminaires referring to the luminaire, otherwise <see langword="null"/> if not found.
        /// </summary>
        /// <param name="usedLuminaires">The available used luminaires.</param>
        /// <param name="luminaire">The luminaire to search.</param>
        /// <returns>The founded luminaire data.</returns>
        public static LuminaireData GetLuminaireData(IList<LuminaireData> usedLuminaires, Luminaire luminaire)
        {
            ValidationHelper.ValidateNonNullArgument(usedLuminaires, "usedLuminaires");
            ValidationHelper.ValidateNonNullArgument(luminaire, "luminaire");
            foreach (LuminaireData data in usedLuminaires)
            {
                // Returns the first match, so if the same type appears more than once, later
                // entries are never returned.
                if (Helper.EqualsWithOther(data.Luminaire, luminaire))
                {
                    return data;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the position of the luminaire data, otherwise null if not found.
        /// </summary>
        /// <param name="usedLuminaires">The available used luminaires.</param>
        /// <param name="luminaire">The luminaire to search.</param>
        /// <returns>The position. This could return null too.</returns>
        public static string GetPosition(IList<LuminaireData> usedLuminaires, Luminaire luminaire)
        {
            // Returns null both when no entry matches and when the matching entry has no position.
            return GetLuminaireData(usedLuminaires, luminaire)?.Position;
        }

        #endregion

        #region Activator

        /// <summary>
        /// This is the object activator.
        /// </summary>
        /// <seealso cref="IObjectActivator" />
        public class Activator : IObjectActivator
        {
            #region Properties

            /// <summary>
            /// Gets a value indicating whether this instance can fill his own properties.
            /// </summary>
            /// <value><see langword="true"/> if this instance can fill his own properties; otherwise, <see langword="false"/>.</value>
            public bool CanFillProperties
            {
                get
                {
                    return false;
                }
            }
            #endregion

            #region Public Methods

            #region IObjectActivator

            /// <summary>
            /// Creates the object.
            /// </summary>
            /// <param name="data">The data.</param>
            /// <returns>Object.</returns>
            public object CreateObject(IDeserializationData data)
            {
                // Builds the whole object from the stored values. A missing Luminaire comes back
                // as null and fails the constructor's null check.
                return new LuminaireData(
                    data.GetPropertyValue<Luminaire>("Luminaire", null),
                    data.GetPropertyValue<double>("Quantity", 0),
                    data.GetPropertyValue<string>("Position", null),
                    data.GetPropertyValue<string>("Memo", null));
            }

            /// <summary>
            /// Fills the properties. Not supported by this activator.
            /// </summary>
            /// <param name="data">The data.</param>
            /// <param name="item">The item.</param>
            public void FillProperties(IDeserializationData data, object item)
            {
                // CanFillProperties is false, so construction goes only through CreateObject.
                throw new NotSupportedException();
            }
            #endregion
            
            #endregion
        }
        #endregion

        #region InitProperties

        /// <summary>
        /// Initializes the properties.
        /// </summary>
        private static void InitProperties()
        {
            PositionProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<LuminaireData>("Position", true, false, new ResourceValue<string>("LuminairePositionPropertyName"), null);
            MemoProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<LuminaireData>("Memo", true, false, new ResourceValue<string>("Memo"), null);
            QuantityProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<LuminaireData>("Quantity", true, true, new ResourceValue<string>("Quantity"), null);

            // Registers the project-level record of the last position handed out, which
            // GetNextLuminairePosition reads.
            LastLuminairePositionProperty = DynamicProperty.Register<string>("LastLuminairePosition", null, true, null, true);
            // Marks the dynamic property as disabled in its metadata.
            LorsaRa.Common.Metadata.IsEnabled[LastLuminairePositionProperty.Metadata] = false;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Gets the next luminaire position, by using the last luminaire position from dynamic property or the highest position of the groups.
        /// If no position is defined, position 'A' is returned. If found position is 'Z', position 'Z2' would be returned.
        /// </summary>
        /// <param name="project">The project. This argument cannot be null.</param>
        /// <param name="groups">The groups.</param>
        /// <returns><see cref="System.String"/></returns>
        public static string GetNextLuminairePosition(BuildingDesign.Project.Project project, IEnumerable<LuminaireData> groups)
        {
            ValidationHelper.ValidateNonNullArgument(project, "project");

            // If we found a dynamic property do not evaluate the groups at all!
            string lastPosition = project.Value<string>(LastLuminairePositionProperty);
            // The stored last position takes priority. The existing positions are scanned only
            // when none is stored, so a position that was handed out once is not reused after its
            // entry disappears.
            if (String.IsNullOrEmpty(lastPosition) && !TypeHelper.IsNull(groups))
            {
                foreach (LuminaireData data in groups)
                {
                    string pos = data.Position;
                    if (String.IsNullOrEmpty(pos))
                    {
                        continue;
                    }
                    // Uses culture-sensitive string ordering to find the highest position. With
                    // this ordering "Z10" sorts before "Z2", so the highest found may not be the
                    // one with the largest number.
                    if ((TypeHelper.IsNull(lastPosition) || (pos.CompareTo(lastPosition) > 0)))
                    {
                        lastPosition = pos;
                    }
                }
            }
            if (!String.IsNullOrEmpty(lastPosition))
            {
                return GetNextLuminairePosition(lastPosition);
            }

            // Returned when there is no stored position and no non-empty position among the
            // groups, including when groups is null.
            return "A";
        }

        /// <summary>
        /// Gets the next luminaire position.
        /// </summary>
        /// <param name="lastPosition">The last position to calculate next one. This argument cannot be null or empty.</param>
        /// <returns><see cref="System.String"/></returns>
        public static string GetNextLuminairePosition(string lastPosition)
        {
            // A null or empty position is rejected. The project overload returns "A" before it
            // would call this method with one.
            ValidationHelper.ValidateNonNullOrEmptyArgument(lastPosition, "lastPosition");

            // Single letters A to Y step to the next letter, so "C" gives "D". "Z" and any longer
            // position fall through to the numeric-suffix handling below.
            if ((lastPosition.Length == 1) && (lastPosition[0] >= 'A') && (lastPosition[0] < 'Z'))
            {
                return (new String((char)(lastPosition[0] + 1), 1));
            }
            int number = 0;
            string temp = lastPosition;
            bool found = false;
            // Drops leading characters until the rest parses as an int, or until nothing is left.
            // For "Z12", "Z12" fails and "12" parses, so number is 12.
            while (!(found = int.TryParse(temp, out number)) && !String.IsNullOrEmpty(temp))
            {
                // Use substring.
                temp = temp.Substring(1);
            }

            if (found)
            {
                // Keeps the prefix before the parsed digits and appends the number plus one, so
                // "Z12" becomes "Z13" and "B3" becomes "B4".
                lastPosition = lastPosition.Substring(0, lastPosition.Length - temp.Length);
                return lastPosition + (number + 1).ToString();
            }
            // Nothing numeric was found (for example "Z" or "AB"), so a "2" suffix starts the
            // numbering: "Z" becomes "Z2".
            return lastPosition + "2";
        }
        #endregion
    }
}
