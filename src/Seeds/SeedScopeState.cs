namespace RankedPeak.Seeds
{
    /// <summary>
    /// Der vor SeedScope.Enter gesicherte Zustand beider Zufallsgeneratoren. Ein struct, weil
    /// Harmony ihn als __state vom Prefix zum Postfix reicht; default (Active false) heisst: nichts
    /// wiederherzustellen.
    /// </summary>
    public struct SeedScopeState
    {
        public bool Active;
        public UnityEngine.Random.State SavedUnityState;
        public System.Random SavedUtilRandom;
    }
}
