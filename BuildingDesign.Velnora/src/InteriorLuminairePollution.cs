/*
 * Stores factors sampled at periods 6 through 36 in steps of six, with a maintenance type and
 * cleanness, and interpolates linearly between them for any period.
 */
namespace BuildingDesign.Velnora;

public class InteriorLuminairePollution
{
    public LuminaireMaintenanceType MaintenanceType { get; set; }

    public BuildingDesign.Room.Cleanness Cleanness { get; set; }

    public double Factor6 { get; set; }

    public double Factor12 { get; set; }

    public double Factor18 { get; set; }

    public double Factor24 { get; set; }

    public double Factor30 { get; set; }

    public double Factor36 { get; set; }

    public double GetFactor(double period)
    {
        // A zero period gives 1, which the first segment would also give.
        if (period == 0) { return 1; }

        // Each segment is linear between two neighbouring factors six apart; period 9 gives
        // Factor6 plus half the step to Factor12. Negative periods extend the first segment, and
        // periods above 36 extend the last.
        if (period <= 6) { return 1 + (Factor6 - 1) * period / 6; }
        else if (period <= 12) { return Factor6 + (Factor12 - Factor6) * (period - 6) / 6; }
        else if (period <= 18) { return Factor12 + (Factor18 - Factor12) * (period - 12) / 6; }
        else if (period <= 24) { return Factor18 + (Factor24 - Factor18) * (period - 18) / 6; }
        else if (period <= 30) { return Factor24 + (Factor30 - Factor24) * (period - 24) / 6; }
        else { return Factor30 + (Factor36 - Factor30) * (period - 30) / 6; }
    }
}
