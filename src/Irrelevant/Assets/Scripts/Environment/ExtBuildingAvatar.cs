using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;

namespace Irrelevant.Assets.Scripts.Environment
{
    /// <summary>
    /// Keeps the models of buildings outside settlements in step with what the player has seen:
    /// a building shows once its hex is explored.
    /// </summary>
    public static class ExtBuildingAvatar
    {
        public static void UpdateAllViews(float deltaRealTime)
        {
            if (GameController.CurrentPlayer == null)
                return;
            foreach (Settlement s in Settlement.Settlements)
            {
                foreach (Facility f in s.Facilities)
                {
                    if (f.ExtBuilding != null && !f.ExtBuilding.HasAvatar && GameController.CurrentPlayer.Knowledge.Explored(f.ExtBuilding.Square))
                        f.ExtBuilding.CreateAvatar();
                }
            }
        }
    }
}
