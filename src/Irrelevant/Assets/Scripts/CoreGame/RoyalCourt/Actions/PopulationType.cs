using Irrelevant.Assets.Scripts.CoreGame.Settlements;

namespace Irrelevant.Assets.Scripts.CoreGame.RoyalCourt.Actions
{
    /// <summary>
    /// Peasants called to labour service, by the labour task (index of the allocation) they do.
    /// </summary>
    public enum PopulationType
    {
        Farmers = (int)PopulationManager.LabourTask.FarmImprovements,
        Farmers2 = (int)PopulationManager.LabourTask.Clearing,
        Builders = (int)PopulationManager.LabourTask.RoadConstruction,
        Miners = (int)PopulationManager.LabourTask.ExternalConstruction,
        Craftsmen = (int)PopulationManager.LabourTask.InternalConstruction,
    }
}
