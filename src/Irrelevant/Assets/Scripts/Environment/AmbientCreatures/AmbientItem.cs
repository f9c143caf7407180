namespace Irrelevant.Assets.Scripts.Environment.AmbientCreatures
{
    /// <summary>
    /// A kind of ambient creature (birds, deer...) of an AmbientSet: the model it is shown with
    /// and how fast it wanders.
    /// </summary>
    public class AmbientItem
    {
        public string ID;
        public string Prefab;
        public float Speed = 1f;
    }
}
