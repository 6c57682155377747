namespace BuildingDesign.Velnora.ImportLuminaireWizard
{
    using LorsaRa.Common;
    using LorsaRa.Common.Aspects;
    using LorsaRa.Common.Collections;
    using LorsaRa.Common.Events;
    using LorsaRa.Common.PropertyDefinitions;
    using LorsaRa.Common.PropertyDefinitions.Extensions;
    using static LorsaRa.Common.Qualities.SI.Derived;
    using static LorsaRa.Common.Qualities.Units;
    using LorsaRa.Products.Electrical;

    /// <summary>
    /// A row of the luminousities table: a gamma value (horizontal direction), an omega value (vertical direction) and the corresponding luminousities.
    /// </summary>
    public class LuminousitiesTableRow : NotifyPropertyChange
    {
        /// <summary>
        /// The gama property definition
        /// </summary>
        public static readonly IProperty GamaProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<LuminousitiesTableRow>(nameof(Gama), true, true,resource: nameof(Gama).Invariant()).RegisterMetadata(
            new Name(nameof(Gama)),
            new Quality(Radian),
            new DisplayQuality(ArcDegree),
            new NumberFormat(NumberFormat.Fractional(3)));

        /// <summary>
        /// The omega property definition
        /// </summary>
        public static readonly IProperty OmegaProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<LuminousitiesTableRow>(nameof(Omega), true, true, resource: nameof(Omega).Invariant()).RegisterMetadata(
            new Name(nameof(Omega)),
            new NumberFormat(NumberFormat.Fractional(8)));

        /// <summary>
        /// The gama
        /// </summary>
        private double _gama;
        /// <summary>
        /// The omega
        /// </summary>
        private double _omega;

        /// <summary>
        /// The luminousities
        /// </summary>
        [SerializeMode(StorageMode.Add)]
        public NotifyChangeList<double> _luminousities;

        /// <summary>
        /// Initializes a new instance of the <see cref="LuminousitiesTableRow"/> class.
        /// </summary>
        /// <param name="gama">The gama.</param>
        /// <param name="omega">The omega.</param>
        public LuminousitiesTableRow(double gama, double omega)
        {
            // The list is created here before anything else because RegisterSubChanged needs the
            // actual instance. The getter only returns this field, so the list that is registered
            // is the one callers see.
            this._luminousities = new NotifyChangeList<double>();
            // Changes inside the list are reported as a change of Luminousities, so bound screens
            // refresh without the row raising anything itself.
            this.RegisterSubChanged(true, this._luminousities, nameof(this.Luminousities));
            // Gama is registered with radian quality and degree display, so the value should be in
            // radians. For example, 1.5708 is shown as 90.000 with three decimals.
            this._gama = gama;
            // Omega has no quality metadata, so it is stored and shown unconverted with eight
            // decimals. Neither angle has a setter, so both stay fixed after construction.
            this._omega = omega;
        }

        /// <summary>
        /// Gets the gama.
        /// </summary>
        /// <value>
        /// The gama.
        /// </value>
        public double Gama => this._gama;

        /// <summary>
        /// Gets the omega.
        /// </summary>
        /// <value>
        /// The omega.
        /// </value>
        public double Omega => this._omega;

        /// <summary>
        /// Gets the luminousities.
        /// </summary>
        /// <value>
        /// The luminousities.
        /// </value>
        public NotifyChangeList<double> Luminousities => this._luminousities;
    }
}
